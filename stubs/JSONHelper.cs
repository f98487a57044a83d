// Stand-in for the shared web helper library that AntiFloodSettings imports
// (ActionBase.Shared.Web.Common.Helpers), which can't be had here: only the
// member this library calls, handing on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace ActionBase.Shared.Web.Common.Helpers
{
    public static class JSONHelper
    {
        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
