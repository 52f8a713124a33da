// Stand-in for Unity Gaming Services' Cloud Save Item (Unity.Services.CloudSave.Models): one stored key and its JSON value.
using Newtonsoft.Json.Linq;

namespace Unity.Services.CloudSave.Models
{
    public sealed class Item
    {
        internal Item(string key, JToken value)
        {
            Key = key;
            Value = new ItemValue(value);
        }

        public string Key { get; }

        public ItemValue Value { get; }
    }

    public sealed class ItemValue
    {
        private readonly JToken token;

        internal ItemValue(JToken token)
        {
            this.token = token;
        }

        public T GetAs<T>()
        {
            return token.ToObject<T>();
        }

        public override string ToString()
        {
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
