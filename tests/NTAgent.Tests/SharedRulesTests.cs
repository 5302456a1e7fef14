using NTAgent.Shared;
using Xunit;

namespace NTAgent.Tests
{
    public class SharedRulesTests
    {
        [Theory]
        [InlineData("https://example.com/page?q=1", true)]
        [InlineData("http://example.com/", false)]
        [InlineData("https://user:secret@example.com/", false)]
        [InlineData(" ", false)]
        [InlineData("/relative/path", false)]
        public void IsValidHttpsUrlAcceptsOnlyPlainHttps(string url, bool expected)
        {
            Assert.Equal(expected, BackgroundTabProtocol.IsValidHttpsUrl(url));
        }

        [Fact]
        public void IsValidHttpsUrlRefusesOverlongUrl()
        {
            string url = "https://example.com/" + new string('a', BackgroundTabProtocol.MaximumUrlLength);
            Assert.False(BackgroundTabProtocol.IsValidHttpsUrl(url));
        }

        [Theory]
        [InlineData(" Edge ", "msedge")]
        [InlineData("CHROME", "chrome")]
        [InlineData("firefox", "")]
        [InlineData(null, "")]
        public void NormalizeBrowserKeyKeepsChromeAndEdge(string value, string expected)
        {
            Assert.Equal(expected, BackgroundTabProtocol.NormalizeBrowserKey(value));
        }

        [Fact]
        public void MissingExecutableIsNotTrusted()
        {
            string reason;
            Assert.False(SignedExecutableVerifier.IsTrustedZaldavanExecutable("no-such-dir/NTAgent.exe", out reason));
            Assert.Equal("file_missing", reason);
        }
    }
}
