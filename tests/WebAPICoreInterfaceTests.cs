using Xunit;

namespace Galteno.Tests
{
    public class WebAPICoreInterfaceTests
    {
        [Fact]
        public void GetDataStrWithoutNativeLibraryReturnsEmpty()
        {
            // WebAPICore.dll is not shipped: the call fails inside and the catch path answers "".
            Assert.Equal(string.Empty, WebAPICoreInterface.WebAPICoreInterface.GetDataStr(1));
        }
    }
}
