/*
 * Wraps a list of software updates in one container object.
 */
using System.Net.Http;
using System.Text.Json;

namespace SelneRia.Services
{
    public class SoftwareUpdateInfo
    {
        public List<SoftwareUpdate> Updates { get; set; } = new();
    }
}
