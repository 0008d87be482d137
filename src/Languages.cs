/*
 * Lists the interface languages for which resources of this application can be found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Launcher
{
    public class Languages
    {
        /// <summary>
        /// Lazily checks every known culture. With tryParents false, a culture counts only if it
        /// has its own resource set. The invariant culture, whose Name is empty, stands for the
        /// default resources and is reported as en-US.
        /// </summary>
        public static IEnumerable<Locale> GetSupportedLanguages()
        {
            var LanguagesAvailable = CultureInfo.GetCultures(CultureTypes.AllCultures);
            var rm = new System.Resources.ResourceManager(typeof(Properties.Resources));
            foreach (var Language in LanguagesAvailable)
            {
                if (rm.GetResourceSet(Language, true, false) != null)
                {
                    if (String.IsNullOrEmpty(Language.Name))
                    {
                        yield return new Locale() { Name = "english (US)", ShortName = "en-US" };
                    }
                    else
                    {
                        yield return new Locale() { Name = Language.NativeName, ShortName = Language.Name };
                    }
                }
            }
        }
    }
}
