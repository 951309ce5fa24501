/*
 * Hosts a WebView2 popup in this window. On Loaded it initializes its WebView in the shared
 * CoreWV.env environment, attaches it to the pending new-window request, ends the request's
 * deferral and navigates to the requested address. When the page asks to close, Result becomes Yes
 * and the window hides.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using AlveVik;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for AppleSignIn.xaml
    /// </summary>
    public partial class AppleSignIn : Window
    {
        public CoreWebView2NewWindowRequestedEventArgs wvArgs;
        public CoreWebView2Deferral wvDeferral;
        public CoreWebView2 WV;

        public enum SignInResult { Yes, No, Cancel, Nothing };

        public SignInResult Result { get; set; }

        /// <summary>
        /// The stored args are used in SetupWV once the window has loaded.
        /// </summary>
        public AppleSignIn(CoreWebView2NewWindowRequestedEventArgs args)
        {
            InitializeComponent();
            wvArgs = args;
            WV = webView.CoreWebView2;
            Loaded += AppleSignIn_Loaded;
        }

        private void AppleSignIn_Loaded(object sender, RoutedEventArgs e)
        {
            SetupWV(wvArgs);
        }

        public async void SetupWV(CoreWebView2NewWindowRequestedEventArgs args)
        {
            await webView.EnsureCoreWebView2Async(CoreWV.env);
            webView.CoreWebView2.WindowCloseRequested += CoreWebView2_WindowCloseRequested;
            webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            // The popup joins its opener only if NewWindow is set before the request's deferral ends
            args.NewWindow = webView.CoreWebView2;
            wvDeferral.Complete();
            webView.CoreWebView2.Navigate(args.Uri);
        }

        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Runs after every completed navigation; the script polls every 200 ms for an element
            // marked data-test=close-window-button, clicks the first one found and stops polling.
            webView.CoreWebView2.ExecuteScriptAsync(@"
(()=>{
let itvl = setInterval(()=>{
	let errorView = document.querySelector('[data-test=close-window-button]')
	if(errorView) {
        clearInterval(itvl);
		errorView.click();
	}
}, 200)
})()
");
        }

        /// <summary>
        /// Hide rather than Close keeps the window object usable, so its Result can still be read.
        /// </summary>
        private void CoreWebView2_WindowCloseRequested(object sender, object args)
        {
            Result = SignInResult.Yes;
            Hide();
        }
    }
}
