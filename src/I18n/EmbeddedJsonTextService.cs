/*
 * Resolves text keys to translated strings read from embedded locale JSON files. SetLanguage
 * flattens the en-US file and then the requested language's file into one dictionary of dotted,
 * lower-case keys. Keys from the second file overwrite those from the first, so any text missing
 * from it falls back to English. GetKeys hands out a DispatchProxy over a key interface whose
 * property getters return these same dotted keys, which callers then pass to GetTranslation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Com.Lego.Flipper.Windows.Content.Providers;
using Microsoft.Extensions.FileProviders;

namespace Com.Lego.Flipper.Windows.I18n
{
    public class EmbeddedJsonTextService : ITextService
    {
        /// <summary>
        /// Nested key interfaces become nested proxies, and every other getter yields the key
        /// string itself, not the translation.
        /// </summary>
        public class Proxy : DispatchProxy
        {
            private string _basename;
            private EmbeddedJsonTextService _owner;

            public static T Create<T>(EmbeddedJsonTextService owner)
            {
                T ret = Create<T, Proxy>();
                Proxy p = (ret as Proxy);
                p._owner = owner;
                p._basename = GetBaseName(typeof(T));
                return ret;
            }
            /// <summary>
            /// Uses reflection to call the generic Create&lt;T&gt; for a Type known only at run
            /// time. The lookup selects the overload with one generic parameter that takes only an
            /// owner.
            /// </summary>
            public static object Create(Type t, EmbeddedJsonTextService owner)
            {
                return typeof(Proxy).GetMethod("Create", 1, new Type[] { typeof(EmbeddedJsonTextService) }).MakeGenericMethod(new Type[] { t }).Invoke(typeof(Proxy), new object[] { owner });
            }

            /// <summary>
            /// Builds the key prefix from the interface's full name. For example,
            /// "...IAppText+IHub+IStatus" becomes "+IHub+IStatus", then "Hub+IStatus" once the "+I"
            /// is dropped, then "Hub.Status", and finally "hub.status".
            /// </summary>
            static string GetBaseName(Type t)
            {
                var name = t.FullName;
                var offset = name.IndexOf("IAppText");
                name = name.Substring(offset + "IAppText".Length);
                if (name.Length > 1)
                {
                    name = name.Substring(2);
                }
                name = name.Replace("+I", ".");
                return name.ToLower();
            }

            protected override object? Invoke(MethodInfo targetMethod, object?[]? args)
            {
                if (targetMethod.ReturnType.IsInterface)
                {
                    return Create(targetMethod.ReturnType, _owner);
                }
                else
                {
                    // Property getters compile to methods named "get_X", so dropping four
                    // characters leaves the property name. For example, get_MyTitle under
                    // "hub.status" gives "hub.status.mytitle".
                    var postfix = targetMethod.Name.Substring(4);
                    return _basename + "." + postfix.ToLower();
                }
            }
        }

        public EmbeddedJsonTextService(IPrepackedContentProvider resourceProvider)
        {
            _resourceProvider = resourceProvider;
            SetLanguage("en-US");
        }
        private Dictionary<String, String> _texts = new Dictionary<String, String>();

        readonly IPrepackedContentProvider _resourceProvider;

        public T GetKeys<T>()
        {
            return Proxy.Create<T>(this);
        }
        public String GetTranslation(String key)
        {
            // An unknown key is returned unchanged, so missing text shows up as its key rather
            // than as null.
            return _texts.GetValueOrDefault(key) ?? key;
        }

        private String NormalizeJsonName(string name)
        {
            // Removing underscores and lower-casing makes a JSON name such as "my_title" match the
            // key "mytitle" that the proxy builds from a property named MyTitle.
            return name.Replace("_", "").ToLower();
        }

        /// <summary>
        /// Flattens nested objects into dotted paths, for example
        /// {"hub":{"status":{"my_title":"x"}}} into "hub.status.mytitle" = "x". Arrays and all
        /// other non-object values are stored through ToString, and a repeated key keeps its last
        /// value.
        /// </summary>
        private void RecurseJsonFile(Dictionary<string, string> dest, string[] paths, JObject jobj)
        {
            foreach (var prop in jobj.Properties())
            {
                var newpath = paths.Append(NormalizeJsonName(prop.Name)).ToArray();
                if (prop.Value.Type == JTokenType.Object)
                {
                    RecurseJsonFile(dest, newpath, prop.Value as JObject);
                }
                else
                {
                    dest[string.Join(".", newpath)] = prop.Value.ToString();
                }
            }
        }

        private void LoadLanguage(Dictionary<string, string> dest, string lang)
        {
            // A missing locale file leaves dest unchanged, so the other language's entries stay in
            // place.
            var langres = _resourceProvider.GetFileInfo($"app/locales/electron.{lang}.json");
            if (langres != null && langres.Exists)
            {
                string json;
                using (var reader = new StreamReader(langres.CreateReadStream()))
                {
                    json = reader.ReadToEnd();
                }
                RecurseJsonFile(dest, Array.Empty<string>(), JObject.Parse(json));
            }
        }

        public void SetLanguage(String lang)
        {
            Dictionary<string, string> newtexts = new Dictionary<string, string>();

            // Loads English first so the requested language overlays it. Passing "en-US" loads the
            // same file twice with the same result.
            LoadLanguage(newtexts, "en-US");
            LoadLanguage(newtexts, lang);
            
            // The finished dictionary replaces the old one in a single assignment, so lookups
            // never see a half-built table.
            _texts = newtexts;
        }
    }
}
