// Stand-in for SwifterJson, which no registry here serves: the one member the project calls,
// handing on to Newtonsoft.Json.
namespace SwifterJson
{
    public static class Json
    {
        /// <summary>
        /// A member missing from the text keeps the default its class gives it; text that is not
        /// JSON throws.
        /// </summary>
        public static T Deserialize<T>(string text)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(text);
        }
    }
}
