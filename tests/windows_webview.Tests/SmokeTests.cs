using Xunit;

namespace windows_webview.Tests
{
    [Collection("host")]
    public class SmokeTests
    {
        private readonly Host _host;
        public SmokeTests(Host host) { _host = host; }

        [Fact]
        public void Starts_on_top_page_with_sticktv()
        {
            Assert.Equal(Host.TopUrl, _host.Core.Source);
            Assert.Equal("WebView2", _host.Page(js => js.getWebviewName()));
        }
    }
}
