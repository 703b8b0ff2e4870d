// Stand-in for the phone's Xamarin.Forms platform and its web view renderer, which cannot run here.
// It shows the app's MainPage (and each new one) and renders the HybridWebView on the console:
// scripts run in the page are printed, a URL loads by raising Navigating and Navigated, and each
// input line is the page or the OS: a JSON line is a bridge message from the page, "open URL" a link
// that the page follows, "sleep" and "resume" the app going to the background and back. Prompts
// (tracking, biometrics) take the next line as their y/n answer.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorsaDex.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace NorsaDex.Stubs
{
    public class ConsolePlatform : IPlatformServices, ISystemResourcesProvider
    {
        public static ConsolePlatform Current { get; private set; }

        Application application;
        HybridWebView webView;
        TaskCompletionSource<bool> prompt;

        /// <summary>
        /// The device's answer to the tracking prompt; null until it is asked.
        /// </summary>
        public bool? TrackingAllowed { get; set; }

        /// <summary>
        /// A new device: Forms runs on it from here on.
        /// </summary>
        public static ConsolePlatform Init()
        {
            Current = new ConsolePlatform();
            Device.PlatformServices = Current;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(Current);
            return Current;
        }

        public void LoadApplication(Application app)
        {
            application = app;
            app.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Show(app.MainPage);
            };
            Show(app.MainPage);
            app.SendStart();
        }

        void Show(Page page)
        {
            var shell = page as Shell;
            if (shell != null)
            {
                shell.Navigated += (sender, e) => Console.WriteLine($"screen: {shell.CurrentPage.GetType().Name} at {e.Current.Location}");
                page = shell.CurrentPage;
            }
            Console.WriteLine($"screen: {page.GetType().Name}{(shell == null ? "" : $" at {shell.CurrentState.Location}")}");
            ((IPageController)page).SendAppearing();
            if (page is ContentPage contentPage)
            {
                // A page may set its web view later, as WebPage does once remote config has loaded.
                contentPage.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(ContentPage.Content))
                        Render(contentPage.Content);
                };
                Render(contentPage.Content);
            }
        }

        void Render(View content)
        {
            if (!(content is HybridWebView view) || view == webView)
                return;
            webView = view;
            ((IWebViewController)view).EvaluateJavaScriptRequested += script =>
            {
                Console.WriteLine($"page: {script}");
                return Task.FromResult<string>(null);
            };
            Load(((UrlWebViewSource)view.Source).Url);
        }

        void Load(string url)
        {
            var controller = (IWebViewController)webView;
            var source = new UrlWebViewSource { Url = url };
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
            controller.SendNavigating(navigating);
            if (navigating.Cancel)
                return;
            controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Success));
        }

        /// <summary>
        /// Prints the question; the next input line answers it.
        /// </summary>
        public Task<bool> AskAsync(string question)
        {
            prompt = new TaskCompletionSource<bool>();
            Console.WriteLine($"{question} (y/n)");
            return prompt.Task;
        }

        /// <summary>
        /// The device's push token, made from its id.
        /// </summary>
        public string PushToken(string deviceId) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId))).ToLowerInvariant();

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
                Handle(line.Trim());
        }

        public void Handle(string line)
        {
            if (prompt != null)
            {
                var answered = prompt;
                prompt = null;
                answered.SetResult(line.StartsWith("y", StringComparison.OrdinalIgnoreCase));
            }
            else if (line.StartsWith("{"))
                webView?.InvokeAction(line);
            else if (line.StartsWith("open ") && webView != null)
                Load(line.Substring(5).Trim());
            else if (line == "sleep")
                application.SendSleep();
            else if (line == "resume")
                application.SendResume();
        }

        #region IPlatformServices

        public bool IsInvokeRequired => false;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Xamarin.Essentials.DeviceInfo.Platform.ToString();

        public void BeginInvokeOnMainThread(Action action) => action();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();

        public Ticker CreateTicker() => throw new NotSupportedException();

        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Color GetNamedColor(string name) => throw new NotSupportedException();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotSupportedException();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void QuitApplication() => throw new NotSupportedException();

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        #endregion
    }
}
