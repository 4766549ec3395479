// Stand-in for Noah 4's HIMSA.Noah.CommonUtil: resource texts of the loaded assemblies and Noah's error texts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace HIMSA.Noah.CommonUtil
{
    public static class Text
    {
        private static CultureInfo _culture = CultureInfo.CurrentUICulture;

        // number, text and short text of Noah's errors, by resource id
        private static readonly Dictionary<string, Tuple<int, string, string>> Errors = new Dictionary<string, Tuple<int, string, string>>
        {
            { "PluginFailedToConnectToNoah", Tuple.Create(4101, "The plug-in failed to connect to Noah.", "Check that the Noah server is running and try again.") }
        };

        public static void SetLanguage(int lcid)
        {
            _culture = new CultureInfo(lcid);
        }

        /// <summary>
        /// "ResFile:Key": Key in the embedded ResFile resources of the loaded assemblies
        /// </summary>
        public static string Get(string resId)
        {
            var parts = resId.Split(':');
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n == parts[0] + ".resources" || n.EndsWith("." + parts[0] + ".resources"));
                if (resource != null)
                {
                    return new ResourceManager(resource.Substring(0, resource.Length - ".resources".Length), assembly).GetString(parts[1], _culture);
                }
            }
            return null;
        }

        public static void GetError(string resId, out int number, out string text, out string shortText)
        {
            Tuple<int, string, string> error;
            if (!Errors.TryGetValue(resId, out error))
            {
                error = Tuple.Create(0, resId, string.Empty);
            }
            number = error.Item1;
            text = error.Item2;
            shortText = error.Item3;
        }
    }
}
