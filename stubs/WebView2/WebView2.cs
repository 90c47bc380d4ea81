// Stand-in for the Microsoft Edge WebView2 control (package Microsoft.Web.WebView2) and its
// runtime, which need Windows and Edge. Compiled into PelmeNix.exe where $(OS) is not Windows_NT,
// with only the members that MainForm uses. Setting Source fetches the page over HTTP or HTTPS,
// shows its title and final URL as plain text and raises NavigationCompleted; it runs no script
// and renders no page.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        Timeout,
        CannotConnect,
        HostNameNotResolved
    }

    public class CoreWebView2
    {
        public string DocumentTitle { get; internal set; } = "";
        public string Source { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private readonly Label _page = new Label { Dock = DockStyle.Fill, Padding = new Padding(24) };
        private Uri _source;

        public WebView2()
        {
            Controls.Add(_page);
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; } = new CoreWebView2();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                Navigate(value);
            }
        }

        /// <summary>
        /// The fetch runs on the thread pool; the await brings the result back to the UI thread
        /// before anything is shown or raised.
        /// </summary>
        private async void Navigate(Uri uri)
        {
            _page.Text = "Loading " + uri + " …";
            PageLoad load = await Task.Run(() => Fetch(uri));
            _source = load.FinalUri;
            CoreWebView2.Source = load.FinalUri.ToString();
            CoreWebView2.DocumentTitle = load.Title;
            _page.Text = load.IsSuccess
                ? load.Title + Environment.NewLine + load.FinalUri
                : "This page could not be loaded (" + load.Status + ")." + Environment.NewLine + load.FinalUri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(load.IsSuccess, load.Status));
        }

        private static PageLoad Fetch(Uri uri)
        {
            var load = new PageLoad { FinalUri = uri, Title = "", Status = CoreWebView2WebErrorStatus.Unknown };
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(uri);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    load.FinalUri = response.ResponseUri;
                    Match title = Regex.Match(reader.ReadToEnd(), @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    load.Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : "";
                    load.IsSuccess = (int)response.StatusCode / 100 == 2;
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                    load.Status = CoreWebView2WebErrorStatus.HostNameNotResolved;
                else if (ex.Status == WebExceptionStatus.ConnectFailure)
                    load.Status = CoreWebView2WebErrorStatus.CannotConnect;
                else if (ex.Status == WebExceptionStatus.Timeout)
                    load.Status = CoreWebView2WebErrorStatus.Timeout;
            }
            catch (Exception)
            {
                // Anything else, such as a scheme other than HTTP, stays Unknown.
            }
            return load;
        }

        private sealed class PageLoad
        {
            public Uri FinalUri;
            public string Title;
            public bool IsSuccess;
            public CoreWebView2WebErrorStatus Status;
        }
    }
}
