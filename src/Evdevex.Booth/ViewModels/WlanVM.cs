/*
 * Drives a dialog that lists Wi-Fi networks from WlanHelper and binds to the chosen one. OnLoaded
 * rebuilds WlanList and sets Wlanstate to 1 when there is no adapter, 2 when no SSIDs are found,
 * or 3 when the list is loaded. Bind connects to the selected item if a profile already exists. On
 * success it invokes Dialog.BindSuccess and closes the dialog. Otherwise it shows the tip for two
 * seconds. CanBind combines the _canBind flag, state 3 and the presence of a selected item.
 */
using Evdevex.Camera.Helper;
using Evdevex.Camera.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evdevex.Booth.ViewModels
{
    internal class WlanVM : ViewModelBase
    {
        /// <summary>
        /// 0:初始；1:未找到无线网卡; 2:未搜索到Wifi;3:已加载Wifi; 
        /// </summary>
        private int _wlanstate = 0;
        private bool _showLoading = false;//点击绑定
        private bool _showTip = false;//点击绑定按钮失败时的提示

        public RelayCommand ExecuteLoaded { get; set; }
        public RelayCommand ExecuteBind { get; set; }

        /// <summary>
        /// Must be assigned by the caller for a successful bind to report and close. Both calls are
        /// null-conditional.
        /// </summary>
        public WlanDialog Dialog;
        private bool _canBind = true;
        public int Wlanstate
        {
            get => _wlanstate;
            set
            {
                if (_wlanstate != value)
                {
                    _wlanstate = value;
                    RaisePropertyChanged("Wlanstate");
                    // CanBind is raised as well because its value depends on the state.
                    RaisePropertyChanged("CanBind");
                }
            }
        }
        public bool CanBind
        {
            get
            {
                if (_canBind)
                {
                    if(_wlanstate == 3)
                    {
                        // In the loaded state, binding is allowed only while some item is
                        // selected.
                        return _wlanList.Any(x => x.IsSelected);
                    }
                    else
                    {
                        return false;
                    }
                    
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // Stores only the flag. The getter still requires state 3 and a selection.
                _canBind = value;
                RaisePropertyChanged("CanBind");
            }
        }
        public ObservableCollection<WlanItem> _wlanList = new ObservableCollection<WlanItem>();
        public ObservableCollection<WlanItem> WlanList
        {
            get => _wlanList;
            set
            {
                if (_wlanList != value)
                {
                    _wlanList = value;
                    RaisePropertyChanged("WlanList");
                }
            }
        }

        public bool ShowLoading
        {
            get => _showLoading;
            set
            {
                if (_showLoading != value)
                {
                    _showLoading = value;
                    RaisePropertyChanged("ShowLoading");
                }
            }
        }

        public bool ShowTip
        {
            get => _showTip;
            set
            {
                if (_showTip != value)
                {
                    _showTip = value;
                    RaisePropertyChanged("ShowTip");
                }
            }
        }

        public WlanVM()
        {
            ExecuteLoaded = new RelayCommand(OnLoaded, false);
            ExecuteBind = new RelayCommand(Bind, false);
        }

        private void OnLoaded()
        {
            //记录原来选中的wifi
            var oldSelect = WlanList.FirstOrDefault(x => x.IsSelected);
            // Clearing first means every load starts from an empty list, with the old selection
            // kept only in oldSelect.
            WlanList.Clear();
            //查找物理网卡
            if (!WlanHelper.HasWifiAdaptor())
            {
                Wlanstate = 1;
                return;
            }
            //查找失败，显示提示
            var wifiSsidList = WlanHelper.GetBoothSsidList();
            // A null or empty result shows state 2 and leaves the list empty.
            if (wifiSsidList == null || wifiSsidList.Count <= 0)
            {
                Wlanstate = 2;
                return;
            }
            //加载WifiSSid列表
            bool firstSelect = true;
            // An item whose SsidByte equals one already added is skipped.
            foreach (var item in wifiSsidList)
            {
                //去掉重复的
                if (!_wlanList.Any(x => x.SsidByte == item.SsidByte))
                {
                    // Restores the earlier selection. If the old selection was A and the scan
                    // returns [B, A], A is selected again.
                    if (firstSelect && oldSelect != null && item.SsidByte == oldSelect.SsidByte)
                    {
                        firstSelect = false;
                        item.IsSelected = true;
                    }
                    _wlanList.Add(item);
                }
            }
            // If the old selection is gone, for example scanning [B, C] after A was selected, the
            // first item B is selected instead.
            if (firstSelect)
            {
                //默认选中第一个
                var first = WlanList.Count() > 0 ? WlanList[0] : null;
                if (first != null)
                {
                    first.IsSelected = true;
                }
            }
            // Set last, so CanBind is re-evaluated only after the list and its selection are
            // complete.
            Wlanstate = 3;
        }

        //绑定Wifi成功后关闭窗体
        //连接wifi失败后显示绑定失败的提示
        private void Bind()
        {
            ShowLoading = true;
            // Disables the command while the connect attempt runs.
            CanBind = false;
            var curModel = WlanList.FirstOrDefault(x => x.IsSelected);
            //是否已经有profiles文件
            if (curModel != null)
            {
                // Without an existing profile, no connection is tried and the flow falls through
                // to the failure tip.
                if (WlanHelper.HasProfile(curModel))
                {
                    //连接Wifi
                    if (WlanHelper.Connect(curModel))
                    {
                        Dialog?.BindSuccess?.Invoke(curModel);
                        Dialog?.Close();
                        // After success, ShowLoading and CanBind are not reset, because the dialog
                        // is closing.
                        return;
                    }
                }
            }            
            ShowLoading = false;
            ShowTip = true;
            // Runs on a thread-pool thread. After two seconds it re-enables binding and hides the
            // tip, raising PropertyChanged from that thread.
            Task.Run(() =>
            {
                Thread.Sleep(2000);
                CanBind = true;
                ShowTip = false;
            });
        }
    }
}
