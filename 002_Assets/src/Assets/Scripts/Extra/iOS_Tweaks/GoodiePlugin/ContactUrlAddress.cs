/*
 * Builds ContactUrlAddress objects from a parsed list of dictionaries by reading each one's
 * "label" and "value" entries, and formats them as text.
 */
using System.Collections.Generic;
using System.Linq;
using DeadMosquito.IosGoodies.Internal;
using JetBrains.Annotations;

namespace DeadMosquito.IosGoodies
{
    public class ContactUrlAddress
    {
        [PublicAPI]
        public string Label { get; private set; }

        [PublicAPI]
        public string Url { get; private set; }

        /// <summary>
        /// Every element must be a Dictionary&lt;string, object&gt;, or Cast throws
        /// InvalidCastException. A null list throws ArgumentNullException.
        /// </summary>
        public static List<ContactUrlAddress> ParseList(List<object> urlAddresses)
        {
            return urlAddresses.Cast<Dictionary<string, object>>()
                .Select(dic => new ContactUrlAddress
                {
                    Label = JsonUtils.GetStr(dic, "label"),
                    Url = JsonUtils.GetStr(dic, "value")
                }).ToList();
        }

        public override string ToString()
        {
            return string.Format("[ContactUrlAddress: Label={0}, Url={1}]", Label, Url);
        }
    }
}
