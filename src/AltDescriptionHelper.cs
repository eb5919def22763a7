using System;
using System.Collections.Generic;
using System.Linq;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Performs Alternate description related Actions
    /// </summary>
    public static class AltDescriptionHelper
    {
        /// <summary>
        /// Gets the Alternate description based on the current language setting
        /// </summary>
        /// <param name="itemNumber">inventry item nubmer</param>
        /// <returns></returns>
        public static string GetPreferredDescription(string itemNumber)
        {
            Data.Inventry item = Data.Inventry.Get(itemNumber);
            return AltDescriptionHelper.GetPreferredDescription(item);
        }

        /// <summary>
        /// Gets the Alternate description based on the current language setting
        /// </summary>
        /// <param name="item">inventry item</param>
        /// <returns></returns>
        public static string GetPreferredDescription(Data.Inventry item)
        {
            // The employee's language is used when set. Otherwise DefaultLanguage applies.
            string language = string.IsNullOrEmpty(ATRLiteManager.Global.EmployeeLanguage) ? Properties.Settings.Default.DefaultLanguage : ATRLiteManager.Global.EmployeeLanguage;
            return GetPreferredDescription(item, language);
        }

        /// <summary>
        /// Gets the Alternate description based on the current language setting from a list of items
        /// </summary>
        /// <param name="items">Dictionary of items</param>
        /// <param name="itemNumber">item keyname</param>
        /// <returns></returns>
        public static string GetPreferredDescription(Dictionary<string, Data.Inventry> items, string itemNumber)
        {
            //this is a bit redundant, and we could possibly pull language out of the params, but there may be a case
            //where we don't want to explicity take it from the employee, but compute it at some point before, and pass it here
            string language = string.IsNullOrEmpty(ATRLiteManager.Global.EmployeeLanguage) ? Properties.Settings.Default.DefaultLanguage : ATRLiteManager.Global.EmployeeLanguage;
            return GetPreferredDescription(items, itemNumber, language);
        }

        public static string GetPreferredDescription(Dictionary<string, Data.Inventry> items, string itemNumber, string language)
        {
            // An empty language or an item number missing from the dictionary gives an empty
            // string, not an exception.
            if (!string.IsNullOrEmpty(language) && items.ContainsKey(itemNumber))
            {
                Data.Inventry item = items[itemNumber];

                return AltDescriptionHelper.GetPreferredDescription(item, language);
            }

            return string.Empty;
        }

        public static string GetPreferredDescription(Data.Inventry item, string language)
        {
            Properties.Settings settings = ValviVik.ATR.BOL.Properties.Settings.Default;
            if (item == null || string.IsNullOrEmpty(language))
            {
                return string.Empty;
            }

            // The slots are checked in order 1 to 4, and the first match wins, so a language
            // configured in two slots always uses the lower one.
            if (string.Equals(settings.AltLang1, language, StringComparison.CurrentCultureIgnoreCase))
            {
                return item.AltLanguage1;
            }
            else if (string.Equals(settings.AltLang2, language, StringComparison.CurrentCultureIgnoreCase))
            {
                return item.AltLanguage2;
            }
            else if (string.Equals(settings.AltLang3, language, StringComparison.CurrentCultureIgnoreCase))
            {
                return item.AltLanguage3;
            }
            else if (string.Equals(settings.AltLang4, language, StringComparison.CurrentCultureIgnoreCase))
            {
                return item.AltLanguage4;
            }
            else if (!string.IsNullOrEmpty(settings.AltDescField))
            {
                return item.AltDescription;
            }

            return string.Empty;
        }
    }
}
