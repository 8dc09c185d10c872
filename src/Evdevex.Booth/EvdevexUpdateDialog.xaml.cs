/*
 * Checks a remote endpoint for a newer version, downloads the package into a per-package folder
 * under the temp directory, and launches its installer, either through a borderless WPF dialog or
 * silently. CheckUpdateVersion and UpdateVersion put the version number into a URL template and
 * pull the download address out of the reply by plain string search. The download-completed
 * handlers write a marker file named by the MD5 hex of the download URL. Its content is either the
 * saved .exe path or the folder the archive was extracted to. StartUpdate reads that marker to
 * pick how to install, so it only does something after a download has finished and written the
 * marker.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Evdevex.Language;
using Newtonsoft.Json.Linq;

namespace Evdevex.Booth;

/// <summary>
///     EvdevexUpdateDialog.xaml 的交互逻辑
/// </summary>
public partial class EvdevexUpdateDialog : Window
{
    /// <summary>
    /// Set to false as soon as the user closes the window, starts the download or starts the
    /// install.
    /// </summary>
    private bool CanAutoClose = true;

    public EvdevexUpdateDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Set by CheckUpdateVersion before the dialog is shown. Update_Click and Install_Click use it
    /// both as the download source and as the MD5 key of the marker file, so it must not change
    /// between the two clicks.
    /// </summary>
    private string DownloadUrl { get; set; }
    /// <summary>
    /// Names the subfolder under %TEMP%\EvdevexUpdate that holds this package's download, extracted
    /// files and marker.
    /// </summary>
    private string PackageName { get; set; }
    /// <summary>
    /// Stays null until Update_Click runs, which is why Close_Click cancels through a
    /// null-conditional call.
    /// </summary>
    private WebClient DownloadClient { get; set; }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Loaded += EvdevexUpdateDialog_Loaded;
    }

    private async void EvdevexUpdateDialog_Loaded(object sender, RoutedEventArgs e)
    {
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // DragMove must run while the left button is still down, so pressing anywhere on the
        // window's surface drags it.
        DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CanAutoClose = false;
        // Stops any download in progress before the window closes.
        DownloadClient?.CancelAsync();
        Close();
    }

    private void Min_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }


    private void Image_Initialized(object sender, EventArgs e)
    {
        //显示icon图标
        var str =
            "iVBORw0KGgoAAAANSUhEUgAAADQAAABbCAYAAAA82qZkAAAAAXNSR0IArs4c6QAAFN5JREFUeF7VnAl4VdW1\r\nx/9r73POnZLcJCYQQEwAHw4MTkixT2UU0dZXahWw1iLVz6HWvtahWq2v0VqrtH1VO/jpa8ERBVuHOhUFARWHVq2VQVQkBBRkSEKGe2/uOWfv9b59boIh3NzcSIJ0fx9fAmeff\r\ndZvr7XXWnvtcyD8m7XY+S0VDvzpgnhE3fySyzuLT/8uPPHZO46zYJ3PhPFEZAVya1xed1/x0o4MBzxQ6bebTiBS34Wg4/aafM1v1d1Xct6/BVDZt5oOY1tfA2BcLisiJabvv\r\nL/og/Y+B5yGis9vKJag7zJ41m7TykXE+sG6e0tvOSCBSuc0ngrW1xNRWb5rm5nr653iibiHPHPPAaGhZTVcXH1/4rp3PnK/akmRL8vufsrnS3c9ULLigABavJ5H2jbu+Ps6r/i\r\nm+S2RSKTnQNB4ou6+4uu+cKCltXw2CNeD4Xg+u2f/tBGOTU5PVcTMO+sTL0zEozPUF2ZyS2v5BwAuahc+Ggb/5J6W1rfXexEheq4lhjyrfn7h2v0OVM0sTqrFTSCc2VkT9U1++\r\nvxbmmU4LDKBsweNNf+y/r6S+fsVaNkytvQw/AaMydlkDTngBc+nkg8sbo06IdEz2Vgvq7u39LKe3dSDGevctbqaxclz8BsGTulqGGYgGoa+aV4iuXK1G+sRFPP2untLJuw3oCU\r\nb+SYinNXdnBioWATqnieSqYUvpiPhsJDUzZJqTbGuHCj17Gly2n4BerGWL2LAOIG8WpumeMMWnfr940msrvFspWARQEICWgEMsJDkV/UT/rmnhvnk0XZYabq4z4Ger+HxUuCuv\r\nEiydIqFwQ1N7K3b7Huf7NRWQ7NOFcdEeGCZUMMHS7ssLuy0C1IcpAk/61OglzbyABd4jAjxzwvU8T4pAUmAEV6pLCMyFvQZEDPTi7V4CISjewMmzzGW9BnQ0o18IQhX5ClIr3R\r\njxtt9ArTiEx7sKzxlUppekTT/QT7sE6CltWycwPj85eilnoSPex1o6WYeC417c4lo3LJlASYXSKUZyVbjhIFohFAQpmDRux5APZSOGdt6eEv3M7l0Ez8ExjFd9TReytOM1TU+V\r\nm9QqG/SSLoMzwOUZkRDhGP+w8LEYxyTecPz8wcjwvZeBXqxhr/EAvOzwRit2Bbw0Sc+XntPodVlsNJIKwQwRiOex3AVI9HKUD5wzpQQ/nOUg1Q6TyjG1l4FWlLLdxNwUjYgSwL\r\nvbvDxXm0mgLhGeN/81JmffgbIaMRcMz8bWjSmjnFwzpRwXlAEbOg1oBe28CHCw3PZtvVmrdRu14GJaebdMJ5vfgdcpQMtJdIMo0nPzcB6itHYwoGmJh8Xgu/nNnkG3u01oGW1/N\r\n8auDjbI33FeGW1D62NJjIQgXmZ3wPNaCTTwJljLCx83cOuBEMCSJtrPqMlxfj1ZQWIhkROR8HAS70CFGQFm7AYwMGdgYwT+HCLxtY6Hcx4u2kFJhesH8auhMYV0xycONxCSyv\r\njwZUuHl7pwVOZCWhtZYw5wsKFX4kGk9FVI8KfewXohc08Smgs7OpB76z30dq2NozZdNRSQ4px3jiJ00bbe9z+l797mPvXdGa9+QytGL+5vDB3oYowt1eAltTy9wm4JBtQ2mOsq\r\nVVQus2bta8bn9GcYEwdJXD2mM9g6loYc5928fI6D46kzHpTjKYWxk0XRNGvOMfunHBJrwC9WMt/ZuDIbEDGBa/fooLs2JhY4MG8TEA9rpJw7rjPYJa/5+PWp11YYPhmAtq0asy\r\n0OalxydciGDlkT012fKbNmLzPQE+9z2WxCJZxZh3v1QxQzbY2oEDAzEJPe8DpIwmH9ZeoiGfEqE8wVn7gY8GrHpqSbfBtk9Cc0LjwjAhGDbODrKJzI2DLpEqass9AS2r5FALu6\r\nGr9pF3Ghk8ZSn8Wb4yWzFra0awxabjAzLGZWTdAz/zTw7Pv+mhJZtx2u5Yak4wfnhVBZUV2kyPCc5MOoSv3GWhpLV8L4NtdAWkGNmzVGcH8DJQxueZWxrghhK8fbaEhwXj6Xz6\r\nWrFFIuzpQQBCfgj8ceLtEq8aNcwoQdrKLTIyfTKqix/YZaMlGfpAIx3YFZILqph2ZdMZrA2pOMcZWSpw0lLD4PYXl61QAzHrP7KFj1hCPAVfMjHXltjUrTJ4ylPY9OV26iV8Ho\r\nyhXDDcOYPNODhxDytUYUSGCIPvqehU4CmXiU5smgoDblg5lgIDmlMa3Tglj+CALOsuDCHh7UiV9y1z63Bp6ch0Xugo/Li3A9NwJSWabYIBM0DRZgTE7k3Ca7DpjihnPl8nh9tS\r\nSWYP9SyTmnBYO7svWCKieVEmLPjfQI2t5HGncYglUFMe6w8lcNzlazacarV7begq83WdBNhNsM4CZHE+j1QXM8cpFZ4TAoK5mP9mSwsSvHU7NPQZa9CpHdGFQJzjXbnPSpTFzd\r\nptfM4lp7TYOTCjIGNrjUhYtGScQj0l8Y7wDkXunt2hyJVW3S5C3yT2ymo8SwK0MVDoW8NxqjQHFwMThIthh5ttMEXR7k8aWOo2EMbu2uGTgjIdLuYA58xpRKTFqqISnutSM0Zh\r\nZiv81pZI29AjokdX8AzAucCTkrlbGgjcUNu0CrjpFYlh53nOym9lAGa0mUiYx5SALMJlBxAEOKhQoLSKQoOy1tz1n7vnJlbRHRbZbaRat4bGacW/YAl7boLF4jYYp+JkF+qNpE\r\ngPbony+Gurcz8AFFiWM2wZM3Mqzma57aCevNbRwNf9OEibd97qP2jrAsTMmsatR48bpFsrjPT+cylPg7rotnFxJN3bulFNDD6/iwVLguY07WTzwhkLIpFE+Y/vmVtRv8/DA/xQ\r\njXvCFADWngGlfraSGHgEtXM3XOBZmz1vpY2sjoH1GzaoWmOMNk44suCGOaPgLANL42eQh9HAXMSm7Zhdt5gg3YnnC5cLblyqEHWD75jSadrggIYI48fANcUT2MxAR3pl0CH2zK\r\n3vs0uQWruZzbIEbnl+r8UatDtZNzbuJ3eMkUvqvz9xWfAxAg7sz9vbAaspYfrZTg3wGyKQ1Zr945qlVVNNzoDX8tASGzn3BDzxPssHH1poUhCXAzPfU31ty+ytb+em0i6HdyWO\r\nyhEgIePLlNE4cbSP2ed5FgEmVcMfUIXR3rudl1dDC1fyfBPzf+9sYi95SiIaA2jVJuK72paCbd8wrDvKm5R/zw76Po7or2RpzvffZJOY/1YpfXFaAY4f3vIZvcr2GFOadM4p+1\r\nXOgNXxXyML4Pyz3UZ8A3LTG5rWJJifEP9j2x4Nebx/w+sXqjslHiAkCsLvKFkxi+sEnHq74fRJEGnMvKsBhh3S9jc4mrHFAuxKByb02cxRd0COgdlfdmGRx5zKFkAPUb05/mmj\r\nwL9w2r3h3imEGHfVL74aILc48ewz5JwylcNrbcxtuTC3kMObMbQ52oGmf8aerChGP5e8ZBRi/WKxw8YmWySbqZozAyUTUZfjdy+QWruErHYkLnnhH493N2pwIfCAa05e+fH1sa\r\n+eZGXu7f7ZmvjGthO4X49Q3xwp5xACEUl7GCI0TeOq1NOb9LR0EZGN6919TCNfrNkEJsnOTCs39WyagXzlVBlUgS2HqN46ij/NyCk9t4WiyDktBHL91sUIsRMuHFMmrH/g2feb\r\neOozU/5L6kRWVBQ+HIiSN40h70INLhXfWcUSHVZDleSzO+1VLcGptrh8zTOKGc6NBlTRXMzAFYeD2Zz2sa6Dg/u+cKDGgKJiIy2aOpGV5Ad39JtvlUcz7+0Z93IoP8cBr3xe3I\r\nod6cdqHoeLyspf6HxKm4n5OVCltLMQUFXlgHH6clHz5HVdIi5BKMq6dFcbxw+2c+ZqBKYwBtz7QglffY1SNjAVZ+NQjBcZWCWN2d80aRb/NC8h0WryeBz/xL3XSXd+wFnTnjs3\r\n1ktkNv4XGpGiRcAcOixIJOEYbxsi317aanDMwH7PNfujqAghJQZbRVXNsxq8XJHnpWy45YWDI6MJgsEPLBWYebwI6VswcRZfmDZQPRMc+8XN3TZYWfhtsCBiqbFBIlVY4TqJZo\r\n6nOBREFQHaIUDnE4WMPFu6YKqKKIpK2hEx1qFUTIbm9XlV/5+dNt0UKBGlfY9DwKMIFEgUO8P2JFjyNTTNH0rQ+A/rek5sGLnyi4C8aIngXQSsNyxKIl1lgpuD4xNSl4/0dOCE\r\nR7FSVho5HoIb1E/6xlcTDyigUdbBdS1w65YcbtpXGSlcSkTBAgw+PwYkKlESBS0+yzLbl/lmj6dY+ATKvijX+dePUt1aFR769NjwnFMp4N/P6SnGZHWwnA0hmlFc4IFuaX4XZ+\r\nJhLZv+T9sG+Eq9MHyWuvfWr1IAJy6zSqmNeJkbccoCq0YVItWp8/WiBEQMEtI/ps46m3W8Bdwbr3n/msMErHvtoOAseEbJlatXakurlb6Eo5GgUHWTDiWRKVaalWxQSTT5sh7Q\r\ndFp4TkdIJCW3ZMhEukHe/eaV1f8fHlJ6/azErPbiiKoJYqRW8PXLFFMtsBN+dMYJm5VoWnxuoetEapylcMJW09irLiqeVFFmnrnhb4/FlCmWDI2Az/ZzZje7c6u2uRxsX7PnE0\r\nZD/SktK35h8pHxLZwHL5zT8RWk+YujRhcGpxfFVAtOOEMbcfjprND3aJ0BXP15ztLBpkCVsMaQ8fpMGh0IWsGoz4fHXTRDMPLapSaHuUzfI1sMh0VJW7K864djU61X97SerT63\r\nYnk24igsb7gsVWsf3rwoHpawrJktTAk7ESjH+jIGU7HWgy5/9sKiAnZOZ0TqoND4p7MjpRhthh3H/chsf11Pgq417njDcC4JkaZw/Tvj1v47YwvY8RD5Itjz56IwRbjbh+s1u+\r\nN9BR8amCZtwcLHAnC8LE9senTWSftqdF/5cJnfDM5u/RNBFPrNf2a/kekFioHmQiT13PmcHbtr8PiDOOH+iF6Q6ybS35NPG5hdAwpKgpptOO3iPjzA6CjrkqsT1/QY755oy1+x\r\nxEoeUEkhi5owjaFWvA1335Ib+VliOFgy2bLtwQLzoZm38M4CdTcC8FU5QezA16QsnuSiJmXVE2NHYPDed9naBtPBhr7n5tEHvdyXcxD+oqxtTek7UMeZmwWOsmzmC9nrpNtv9P\r\ndLQ2YtYjireMg6+tmAB8Wjsy7GQfZ7RhhCMN9ZLrPzABogxvEJj+rEeXGUCK2/b2tBsvk8IC5BUrF6qnja4viugqX/0Z2+t52smHS5w8qHClId/Pms0PdSddsz1HgFVL6kdarE\r\n90IIHXwn3oJL4dy1BY81AjmQ89raDmh2ZrcH3pmQyUPOAtOc90ZhoWaGZpCCpvJUDXqiupi4ryKf9yZu6aSduv3aahGNRKiwxob123R1U3kDVT22JOhF9VDCgJqG19vqVFt9Ml\r\nDnKD1uM+14NYUuDOZFLY1CpDjIFw9PQ0vxjz/fZIqmV0E3XTRr8Ri7BptzNJ8bD+p7zxgmkXTwxcxQFnwHk0/IGum3FliOkQlSxkhAkiEmWFBb9DkDIPEgKxj9qbBSGNQ4fYE6\r\n9M0Mr1ot3NTc+Llk65jTEsuVHV4+v6LLIYe45dR4fe/rh/GBFEbkMzJ41kv6VD0zeJnfLS1vLbdcfIASRsEgyAk9VGI3EdqfxZh1ZxlOwSXXa5oko2ZJo+ZH2fCZHas9VwpGxf\r\n/5wYsmuXAKedz/HTj8Ow6MS6/M1tfbxutXQ3W++aTc3DxwmfRA7wiLtS2NydsQZGLIjc7MeSbeN7vn+gnTaXQrhC81gwczvvf/pm/dcPCbH+yD56iJ7v26B7np186BUOhRxLFd\r\n4WkhhCSl8kLSdUbZt/6SrxzNoQ6q16adSSMfXrCVpBSXSl4+v6DaW7AtSTqDbXllXWMxFJdon4TlCCu1JYSoUkoRNkRNIWld1MU8p309dqbWfIMmalaWUdtn2ZeOlEwds3BeBu\r\n7u3S6BFi1g2VNT2c4Ug4UgZ8ki4WkoDY7yAspxTBMm9viM1jppZ/dxvbVplyZDwVVpbwlKeZB1ite3CL3cdf7oTNp/rXQLNX9ZQzLLVVo4Q2hJC+GmpPSGEI6SlmX0r+hVAXNb\r\n5Icz6bq3Tz7LSoZBkTRZrL6W1kI5Wjr/l4jEDcyaX+Qidq09WoPnLasIoLg6rVIuwZZySflKGbQMlpLLSQukwQ8gz0EFDwZv6zH8iS/1ZahXRzCws1m6StSO0cn3WiGzZevGYv\r\nnMIWd222YWWL98RDdtEIUtQkydlzGkRKi1F2BFCWZnPr1y2T1eQwasomokF/Dscp/kZkQxFlMNsM9j1tRa2AbL9Vp/1nLHl24K8qA/bXhq680MO+Ts+FjFHUknEEm6zFF5IiHZ\r\ntUTgpfcUMFZ3iQ9xAoB1S+zcSuWsdyw4hlYIdCrPSzNJhDVerVk9rWRj2zh1dvNcBVW+z7QFkvsDa0W+tKHAc2vaxRW5hSERsQV5IitAuQbGQMN4u0FBzUp/oa+tLhVG6E4kEy\r\nDGVhExzNFhFmH1TQUhHVNJlTdr1LjixPHiXoC/bbiDzBdaRR4LKy0EfFILS29eLwohFqALK6kIiFbFESBKlW2QAFVXMzSLthRVHgQK0ysTuscKKOaJjnIqwtl2tRcRX9VvLvDk\r\nTqbUvYfZYQ2btHPloJvtuhyqJgD511lOhZZFb16atZinM2nKsTIXHwLV/S5OUmX8zsJ5iThRo7bhKt/qaU15/9+Ixma+B+7IFApiXYG/ssJXoDJaOrxeH4lBErI3UUhcSDbags\r\nCXIaKx512cf/5UeBNTXAYXFmtOKOe5rdj3NBQel9Y5/VHkzZtA+nN/lNw1kYDp2bQfLpq1Ae9GNwRrasdWiiCPJwLXf3x/Atra/hEs9jc1AQfnBusUFr30Ufq49UH7idt9rtzA\r\ndwfbQVpvmypdn1pYxQzNsgZP5abSW7TEpv4oNSEMKPLwZPGECVK5zne5Fza9HVmE6wx3ZwRzbwdr/t4YNbYCdHzc0BX4LgIHZMQE8g/re3PZwCp0FygUVmN7y3Nt3A9E+5lqAq\r\n8155H5oObPtdqh2EzRFsUfzqEOc3bZJMn0NjOE4IIDaPWDbxHa7d8qigMzHmADvj/WT0+Q6CtfJE3YE2y1wd9Z0IAPtJXtnYTuHgv0Fk7eGOpneHkD7U9jurKBHQO1QBsBo4EA\r\nDaYf9f3poHdkkW7NaAAAAAElFTkSuQmCC";
        // Decodes the embedded Base64 image into a BitmapImage and assigns it to the Image control
        // that raised the event.
        var bitmapData = Convert.FromBase64String(str);
        var bitmapimg = new BitmapImage();
        bitmapimg.BeginInit();
        bitmapimg.StreamSource = new MemoryStream(bitmapData);
        bitmapimg.EndInit();
        // Freezing makes the bitmap immutable and usable from other threads.
        bitmapimg.Freeze();
        (sender as System.Windows.Controls.Image).Source = bitmapimg; //加载图片像素图
    }


    // 点击更新
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the update button's panel with the progress panel, then starts downloading the
        // package into the package folder.
        CanAutoClose = false;
        ((sender as Button).Parent as FrameworkElement).Visibility = Visibility.Hidden;
        ProgressPanel.Visibility = Visibility.Visible;

        DownloadClient = new WebClient();
        var dir = Path.Combine(Path.GetTempPath(), "EvdevexUpdate", PackageName);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // The saved file gets a random GUID name plus the URL's extension. For example, a URL
        // ending in "pkg.zip" is saved as "<guid>.zip". A repeated download never overwrites an
        // earlier one.
        var save = Path.Combine(dir, Guid.NewGuid() + Path.GetExtension(DownloadUrl));
        DownloadClient.DownloadProgressChanged += (s, arg) =>
        {
            // Progress is scaled to 95 percent and truncated to int. For example, 50% gives 47 and
            // 100% gives 95.
            var progress = (int)(arg.ProgressPercentage * 0.95);
            ProgressTip.Text = string.Format(LanguageHelper.GetLanMsg("Booth_Downloading"), progress);
            DownloadProgress.Value = progress;
        };
        DownloadClient.DownloadFileCompleted += (s, arg) =>
        {
            // On a failed download the progress is reset to 0 and the retry panel is shown instead
            // of the install panel.
            if (arg.Error != null)
            {
                ProgressTip.Text = string.Format(LanguageHelper.GetLanMsg("Booth_Downloading"), 0);
                DownloadProgress.Value = 0;
                ProgressPanel.Visibility = Visibility.Hidden;
                ReDownloadPanel.Visibility = Visibility.Visible;
            }
            else
            {
                // Any extension other than .exe is handled as a zip archive. It is extracted into
                // a fresh GUID subfolder, with entry names read as GB2312, and the archive is
                // deleted afterwards.
                if (Path.GetExtension(DownloadUrl) != ".exe")
                {
                    dir = Path.Combine(dir, Guid.NewGuid().ToString());
                    ZipFile.ExtractToDirectory(save, dir, System.Text.Encoding.GetEncoding("GB2312"));
                    File.Delete(save);
                    // The marker file sits in the package folder, named by the MD5 of DownloadUrl.
                    // Here it holds the extraction folder, and StartUpdate tells this case apart
                    // by checking Directory.Exists.
                    using (var writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "EvdevexUpdate", PackageName,
                               GetMD5String(DownloadUrl))))
                    {
                        writer.Write(dir);
                        writer.Flush();
                        writer.Close();
                    }
                }
                else
                {
                    // For an .exe download the marker holds the path of the saved installer
                    // itself.
                    using (var writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "EvdevexUpdate", PackageName,
                               GetMD5String(DownloadUrl))))
                    {
                        writer.Write(save);
                        writer.Flush();
                        writer.Close();
                    }
                }

                ProgressPanel.Visibility = Visibility.Hidden;
                InstallPanel.Visibility = Visibility.Visible;
            }

            // Restores and focuses the window, so the user sees the retry or install panel even if
            // the window was minimized during the download.
            WindowState = WindowState.Normal;
            Activate();
        };
        // WebClient raises its events through the synchronization context captured at this call,
        // so the handlers above can update controls directly.
        DownloadClient.DownloadFileAsync(new Uri(DownloadUrl), save);
    }

    // 点击安装
    private void Install_Click(object sender, RoutedEventArgs e)
    {
        // If StartUpdate runs an .exe, it has already requested application shutdown before Close
        // runs.
        CanAutoClose = false;
        //启动更新脚本
        StartUpdate(PackageName, DownloadUrl);
        Close();
    }


    /// <summary>
    ///     启动更新安装脚本
    /// </summary>
    private static Process StartUpdate(string PackageName, string DownloadUrl)
    {
        // Rebuilds the same marker path the download handlers wrote. If no download was recorded,
        // nothing is started and null is returned.
        var filePath = Path.Combine(Path.GetTempPath(), "EvdevexUpdate", PackageName, GetMD5String(DownloadUrl));
        if (!File.Exists(filePath)) return null;
        var info = File.ReadAllText(filePath);
        // If the marker does not hold a directory, it must name an existing .exe for anything to
        // run.
        if (!Directory.Exists(info))
        {
            //安装包为exe，直接运行安装程序
            if (File.Exists(info) && Path.GetExtension(info) == ".exe")
            {
                var proc = Process.Start(info);
                // The application shuts down after starting the installer, so its own files are
                // free to be replaced.
                Application.Current.Shutdown();
                return proc;
            }

            return null;
        }

        var files = Directory.GetFiles(info);
        // GetFiles only lists the top level of the folder. For example, a folder holding just
        // setup.exe runs setup.exe directly, while setup.exe plus readme.txt falls through to the
        // batch script.
        if (files is { Length: 1 } && Path.GetExtension(files[0]) == ".exe")
        {
            //安装包为压缩包，但内中只有一个可执行exe文件
            var proc = Process.Start(files[0]);
            Application.Current.Shutdown();
            return proc;
        }


        // Otherwise a batch script is placed in the extracted folder. It copies that folder's
        // contents over the running program's directory.
        var exePath = Process.GetCurrentProcess().MainModule.FileName;
        var exeDir = Path.GetDirectoryName(exePath);
        var exeName = Path.GetFileName(exePath);
        var scriptsPath = Path.Combine(info, "EvdevexUpdate.bat");
        // An existing script in the folder is reused as it is, not rewritten.
        if (!File.Exists(scriptsPath))
        {
            using (var writer = new StreamWriter(scriptsPath, false, System.Text.Encoding.GetEncoding("GB2312")))
            {
                // Script order: force-kill the running program by image name, copy every file from
                // the script's own folder (%~dp0) into the program directory, restart the program,
                // then clean up.
                writer.WriteLine("taskkill /f /im \"" + exeName + "\"");
                // xcopy switches: /y overwrites without asking, /c continues after errors, /h
                // includes hidden and system files, /r overwrites read-only files.
                writer.WriteLine("xcopy /y /c /h /r %~dp0*.* \"" + exeDir + "\\\"");
                writer.WriteLine("start \"\" /d \"" + exeDir + "\" \"" + exeName + "\"");
                // The script copies itself into the program directory along with the package
                // files, so that copy is deleted there.
                writer.WriteLine("del \"" + Path.Combine(exeDir, "EvdevexUpdate.bat") + "\"");
                // Removing the marker and then the extraction folder leaves nothing for
                // StartUpdate to find on a later run.
                writer.WriteLine("del \"" + filePath + "\"");
                writer.WriteLine("rd /s /q \"" + info + "\"");
                writer.WriteLine("exit /b"); //退出cmd执行
                writer.Flush();
                writer.Close();
            }
        }

        // The "runas" verb asks for elevation and needs UseShellExecute. The application is not
        // shut down here, because the script's taskkill ends it.
        return Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(info, "EvdevexUpdate.bat"),
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    /// <summary>
    ///     获取md5字符串
    /// </summary>
    private static string GetMD5String(string data)
    {
        // Hashes the UTF-8 bytes of the input with MD5 and returns 32 lowercase hex characters.
        // Here it serves as a stable file name derived from the download URL.
        var md5 = new MD5CryptoServiceProvider();
        var bytes = System.Text.Encoding.UTF8.GetBytes(data);
        bytes = md5.ComputeHash(bytes);
        // "x2" keeps leading zeros. For example, byte 10 becomes "0a".
        return string.Join("", bytes.Select(x => x.ToString("x2"))); //2位16进制数
    }


    /// <summary>
    /// 检查更新
    /// </summary>
    /// <param name="url">请求更新URL,方便当传入的name无效时设置，需要URL.xxx.xxx.xxx格式的</param>
    /// <param name="version">默认为当前进程的版本号</param>
    /// <param name="display">是否展示更新界面</param>
    /// <returns>是否有更新，true则有版本需要更新</returns>
    public static async Task<bool> CheckUpdateVersion(string name, string url = null, int version = -1,
        bool display = true)
    {
        //更新请求，后台询问是否有新版本
        var msg = await Task.Run(() =>
        {
            // Every exception is swallowed, so a network or format failure yields an empty reply
            // and is treated as "no update".
            try
            {
                // Without a URL template no request is made and the method reports no update.
                if (!string.IsNullOrEmpty(url))
                {
                    //默认为当前进程的版本号
                    if (version < 0)
                    {
                        //将格式转换为000.000.000

                        var info = Process.GetCurrentProcess().MainModule.FileVersionInfo;
                        // Builds major, minor padded to 2 digits and build padded to 3 digits into
                        // one number. For example, 1.2.3 gives "102003", which is 102003. If
                        // parsing fails, TryParse leaves version at 0.
                        int.TryParse($"{info.FileMajorPart:d1}{info.FileMinorPart:d2}{info.FileBuildPart:d3}", out version);
                    }

                    // When the isTest app setting parses as true, the version sent is forced to
                    // 100000 whatever the file version is.
                    var isTest = ConfigurationManager.AppSettings["isTest"];
                    if (!string.IsNullOrEmpty(isTest) && bool.TryParse(isTest, out var test) && test)
                        version = 100000;

                    // The URL is a composite format string whose {0} receives the version. For
                    // example, "…?v={0}" becomes "…?v=102003".
                    url = string.Format(url, version);
                    return new WebClient { Encoding = System.Text.Encoding.UTF8 }
                        .DownloadString(url);
                }
            }
            catch
            {
            }

            return string.Empty;
        });

        if (!string.IsNullOrEmpty(msg))
        {
            //解析下载URL
            int i;
            var flag = "downloadUrl\":\"";
            // The download address is the text between downloadUrl":" and the next double quote
            // (char 34). No JSON parsing or unescaping is applied to it.
            if ((i = msg.IndexOf(flag, StringComparison.Ordinal)) >= 0)
            {
                i = i + flag.Length;
                url = msg.Substring(i, msg.IndexOf((char)34, i) - i);
                if (!string.IsNullOrEmpty(url))
                {
                    if (display)
                    {
                        // After the await, execution resumes on the caller's context, so the
                        // window is created on the calling thread.
                        var dialog = new EvdevexUpdateDialog
                        {
                            DownloadUrl = url,
                            PackageName = name
                        };

                        flag = "versionName\":\"";
                        if ((i = msg.IndexOf(flag, StringComparison.Ordinal)) >= 0)
                        {
                            i = i + flag.Length;
                            // The version name runs up to the next "," sequence. For example,
                            // "versionName":"2.1.0","description" yields 2.1.0.
                            var version2 = msg.Substring(i, msg.IndexOf("\",\"", i, StringComparison.Ordinal) - i);
                            if (!string.IsNullOrEmpty(version2))
                                dialog.TitleTextBlock.Text = string.Format(LanguageHelper.GetLanMsg("Booth_UpdateVersion"), version2);
                        }

                        flag = "description\":\"";
                        if ((i = msg.IndexOf(flag, StringComparison.Ordinal)) >= 0)
                        {
                            i = i + flag.Length;
                            // The search only confirms that the key exists. The text itself comes
                            // from a full JSON parse of data.description, so escaped characters
                            // are decoded here.
                            dialog.VersionIntroduction.Text = JObject.Parse(msg).Value<JObject>("data").Value<string>("description");
                        }

                        dialog.Show();
                    }

                    // Returns true whenever a download URL was found, even when display is false
                    // and nothing is shown or downloaded.
                    return true;
                }
            }
        }

        // When no update is found and display is set, the whole package folder under temp is
        // deleted, including old downloads and markers.
        if (display)
            await Task.Run(() =>
            {
                //检查现存的
                var path = Path.Combine(Path.GetTempPath(), "EvdevexUpdate", name);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            });

        return false;
    }

    /// <summary>
    ///     更新槽件
    /// </summary>
    /// <param name="progress">下载进度</param>
    public static async Task<bool> UpdateVersion(string name, string url = null, int version = -1,
        Action<double> progress = null)
    {
        //更新请求，后台询问是否有新版本
        var msg = await Task.Run(() =>
        {
            // Unlike CheckUpdateVersion there is no try/catch and no isTest override, so request
            // failures reach the caller through the awaited task.
            if (!string.IsNullOrEmpty(url))
            {
                //默认为当前进程的版本号
                if (version < 0)
                {
                    //将格式转换为000.000.000
                    var info = Process.GetCurrentProcess().MainModule.FileVersionInfo;
                    int.TryParse($"{info.FileMajorPart:d1}{info.FileMinorPart:d2}{info.FileBuildPart:d3}", out version);
                }

                return new WebClient { Encoding = System.Text.Encoding.UTF8 }
                    .DownloadString(string.Format(url, version));
            }

            return string.Empty;
        });

        if (!string.IsNullOrEmpty(msg))
        {
            //解析下载URL
            int i;
            var flag = "downloadUrl\":\"";
            if ((i = msg.IndexOf(flag, StringComparison.Ordinal)) >= 0)
            {
                i = i + flag.Length;
                url = msg.Substring(i, msg.IndexOf((char)34, i) - i);
                if (!string.IsNullOrEmpty(url))
                {
                    //请求下载
                    var web = new WebClient();
                    var dir = Path.Combine(Path.GetTempPath(), "EvdevexUpdate", name);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    var save = Path.Combine(dir, Guid.NewGuid() + Path.GetExtension(url));
                    // The callback receives a double scaled to 95. For example, 40% gives 38.0.
                    web.DownloadProgressChanged += (s, arg) => { progress?.Invoke(arg.ProgressPercentage * 0.95); };
                    web.DownloadFileCompleted += (s, arg) =>
                    {
                        // Writes the same marker as the dialog path. StartUpdate below finds
                        // nothing unless this handler has run.
                        if (arg.Error == null)
                        {
                            if (Path.GetExtension(url) != ".exe")
                            {
                                dir = Path.Combine(dir, Guid.NewGuid().ToString());
                                ZipFile.ExtractToDirectory(save, dir, System.Text.Encoding.GetEncoding("GB2312"));
                                File.Delete(save);
                                using (var writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "EvdevexUpdate", name,
                                           GetMD5String(url))))
                                {
                                    writer.Write(dir);
                                    writer.Flush();
                                    writer.Close();
                                }
                            }
                            else
                            {
                                using (var writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "EvdevexUpdate", name,
                                           GetMD5String(url))))
                                {
                                    writer.Write(save);
                                    writer.Flush();
                                    writer.Close();
                                }
                            }
                        }
                    };
                    //安装
                    await web.DownloadFileTaskAsync(new Uri(url), save);
                    // For an .exe the application is shut down after launch. For the batch path
                    // this waits for the elevated script to exit. A null process, meaning no
                    // marker, is skipped, and true is still returned.
                    var p = StartUpdate(name, url);
                    if (p != null) p.WaitForExit();
                    return true;
                }
            }
        }

        // Reached when the URL template is empty, the reply is empty, or the reply has no
        // downloadUrl value.
        return false;
    }
}
