namespace Evdevex.Booth.Resources.Languages
{
    /// <summary>
    /// Only App_Exception has an explicit value (0). Every later member takes the next integer in
    /// declaration order, so inserting, removing or reordering a member changes the number of every
    /// member after it. Appending at the end keeps existing numbers. Framing_Failed is the last
    /// member and has the highest value.
    /// </summary>
    public enum LanguageMsgKey
    {
        /// <summary>
        /// 应用程序内部错误
        /// </summary>
        App_Exception = 0,
        /// <summary>
        /// 未检测到扫描仪
        /// </summary>
        Msg_Scan_Not_Detect,
        /// <summary>
        /// 活动有问题
        /// </summary>
        Active_Msg_Null,
        /// <summary>
        /// 弹出框标题
        /// </summary>
        Msg_Title,
        /// <summary>
        /// 弹出框确定按钮
        /// </summary>
        Msg_Confirm,
        /// <summary>
        /// 弹出框取消按钮
        /// </summary>
        Msg_Cancel,
        /// <summary>
        /// 清屏
        /// </summary>
        Msg_Clear,
        /// <summary>
        /// 白板退出前提示
        /// </summary>
        Msg_WB_Exit,
        /// <summary>
        /// 白板保存提示
        /// </summary>
        Msg_WB_Save,
        /// <summary>
        /// 白板保存提示按钮1
        /// </summary>
        Msg_WB_Save_Yes,
        /// <summary>
        /// 白板保存提示按钮2
        /// </summary>
        Msg_WB_Save_No,
        /// <summary>
        /// 白板退出并保存提示按钮
        /// </summary>
        Msg_WB_Exit_Save,
        /// <summary>
        /// 白板打开文件提示
        /// </summary>
        Msg_WB_OpenFile,
        /// <summary>
        /// 白板打开文件提示被pc占用
        /// </summary>
        Msg_WB_FileOccupy,
        /// <summary>
        /// 白板打开文件提示正在解析
        /// </summary>
        Msg_WB_FileParse,
        /// <summary>
        /// 白板打开文件提示解析失败
        /// </summary>
        Msg_WB_FileFiled,
        /// <summary>
        /// 白板打开文件提示解析成功
        /// </summary>
        Msg_WB_FileSuccess,
        /// <summary>
        /// 白板导出文件 文件名字
        /// </summary>
        Msg_WB_FileName,
        /// <summary>
        /// 白板导出文件 文件格式
        /// </summary>
        Msg_WB_FileExport,
        /// <summary>
        /// 白板导出文件 导出失败
        /// </summary>
        Msg_WB_ExportFailed,
        /// <summary>
        /// 白板导出文件 导出成功
        /// </summary>
        Msg_WB_ExportSuccess,
        /// <summary>
        /// 白板历史记录 标题
        /// </summary>
        Msg_WB_OpenHistory,
        /// <summary>
        /// 白板历史记录 删除
        /// </summary>
        Msg_WB_Delete,
        /// <summary>
        /// 白板没有保存文件
        /// </summary>
        Msg_WB_SameScreen_NotFind,
        /// <summary>
        /// 白板删除文件成功
        /// </summary>
        Msg_WB_DeleteSuccess,
        /// <summary>
        /// 白板录制功能提示
        /// </summary>
        Msg_WB_Record,
        /// <summary>
        /// 白板录制开启 提示
        /// </summary>
        Msg_Record_Open,
        /// <summary>
        /// 白板录制开启 按钮
        /// </summary>
        Msg_Record_End,
        /// <summary>
        /// 白板录制结束 按钮
        /// </summary>
        Msg_Record_Exit,
        /// <summary>
        /// 白板录制结束 提示
        /// </summary>
        Msg_Record_FileName,
        /// <summary>
        /// 白板录制结束 提示
        /// </summary>
        Msg_Record_Cancel,
        /// <summary>
        /// 白板录制结束 提示
        /// </summary>
        Msg_Record_SaveTo,
        /// <summary>
        /// 白板保存并导出成功提示
        /// </summary>
        Msg_Save_Success,
        /// <summary>
        /// 白板保存并导出失败提示
        /// </summary>
        Msg_Save_Failed,
        /// <summary>
        /// 声音图标错误提示框
        /// </summary>
        Msg_Sound_Exception,
        /// <summary>
        /// 媒体播放器
        /// </summary>
        Msg_Media_Loading,
        /// <summary>
        /// 数学公式弹框标题
        /// </summary>
        Msg_Math_Title,
        /// <summary>
        /// 数学公式异常提示
        /// </summary>
        Msg_Math_Exception,
        /// <summary>
        /// 功能 输入框
        /// </summary>
        Msg_Func_Input,
        /// <summary>
        /// aspose dll库
        /// </summary>
        Msg_Aspose_Dll_Failed,
        /// <summary>
        /// aspose 附件损坏
        /// </summary>
        Msg_Aspose_File_Invalid,
        /// <summary>
        /// aspose 页码校验
        /// </summary>
        Msg_Aspose_Page_Min,
        /// <summary>
        /// aspose 页码校验
        /// </summary>
        Msg_Aspose_Page_Max,
        /// <summary>
        /// 页码
        /// </summary>
        Msg_Aspose_Page,
        /// <summary>
        /// 加载
        /// </summary>
        Msg_Loading,
        /// <summary>
        /// 准备课件
        /// </summary>
        Msg_Prepare_Lessons,
        /// <summary>
        /// 退出
        /// </summary>
        Msg_Exit,
        /// <summary>
        /// 失败提示
        /// </summary>
        Msg_Fail,
        /// <summary>
        /// 错误提示
        /// </summary>
        Msg_Error,
        /// <summary>
        /// 警告提示
        /// </summary>
        Msg_Alert,
        /// <summary>
        /// PPT批注图标出错提示
        /// </summary>
        Msg_WB_PPT_NotFind,
        /// <summary>
        /// 摩斯电码已经打开提示
        /// </summary>
        Msg_WB_Morsetting_Exist,
        /// <summary>
        /// 下载插件说明
        /// </summary>
        Download_Game,
        /// <summary>
        /// 导入插件说明
        /// </summary>
        Download_Plugin,
        /// <summary>
        /// 错误的打开游戏
        /// </summary>
        Install_Plugin_Msg,
        /// <summary>
        /// 错误的网络连接
        /// </summary>
        Msg_Disconnect_Net,
        /// <summary>
        /// 网络请求失败
        /// </summary>
        Msg_Net_Error,
        /// <summary>
        /// 选择文件夹提示
        /// </summary>
        Msg_Select_Folder,
        /// <summary>
        /// 工具道具说明
        /// </summary>
        WB_Tool_Game,
        /// <summary>
        /// 解压文件
        /// </summary>
        WB_Unziping,
        /// <summary>
        /// 重复下载
        /// </summary>
        WB_Repeat_Download,
        /// <summary>
        /// 选择课件张数
        /// </summary>
        Booth_Select_Count,
        /// <summary>
        /// 批注功能
        /// </summary>
        Booth_Annotations,
        /// <summary>
        /// 正在检查更新
        /// </summary>
        Booth_CheckingUpdates,
        /// <summary>
        /// 请检查网络
        /// </summary>
        Booth_CheckNetwork,
        /// <summary>
        /// 新版本
        /// </summary>
        Booth_UpdateVersion,
        /// <summary>
        /// 已是最新版本
        /// </summary>
        Booth_LatestVersion,
        /// <summary>
        /// 展台
        /// </summary>
        Booth_EvdevexBooth,
        /// <summary>
        /// 立即更新
        /// </summary>
        Booth_Update,
        /// <summary>
        /// 无线
        /// </summary>
        Booth_VM_Wireless,
        /// <summary>
        /// 连接失败
        /// </summary>
        Booth_ConnectionFailed,
        /// <summary>
        /// "正在连接..."
        /// </summary>
        Booth_Connecting,
        /// <summary>
        /// "下载老师课件"
        /// </summary>
        Booth_DwonloadPPT,
        /// <summary>
        /// "请稍后..."
        /// </summary>
        Booth_Wait,
        /// <summary>
        /// "老师将在1分钟后发送"
        /// </summary>
        Booth_DwonloadPPTTip,
        /// <summary>
        /// "到本地"
        /// </summary>
        Booth_DwonloadPPTTip2,
        /// <summary>
        /// "配置"
        /// </summary>
        Booth_Configuration,
        /// <summary>
        /// 未连接
        /// </summary>
        Booth_NotConnection,
        /// <summary>
        /// "正在连接..."
        /// </summary>
        Booth_ConnectingCamera,
        /// <summary>
        /// "保存到本地"
        /// </summary>
        Booth_SaveLocal2,
        /// <summary>
        /// "本次下载不进行二维码识别锐化处理"
        /// </summary>
        Booth_SharpQR2,
        /// <summary>
        /// "下载中"
        /// </summary>
        Booth_Downloading,
        //画框读取失败
        Framing_Failed
    }
}
