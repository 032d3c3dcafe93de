using System.Threading.Tasks;
using Windows.Foundation.Metadata;

namespace EasyHttpServer.Utils;
/// <summary>
/// Tells whether the device that the server runs on is a phone.
/// </summary>
public class AccessValidator
{
    public Task<bool> IsMobileAsync()
    {
        return Task.FromResult(ApiInformation.IsTypePresent("Windows.Phone.UI.Input.HardwareButtons"));
    }
}
