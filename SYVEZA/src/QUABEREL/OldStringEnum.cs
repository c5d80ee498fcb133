/*
 * Maps enum members to alternative strings attached with the OldStringValue attribute, and back
 * again. GetOldStringValue reads the attribute from a member's field. TranslateOldStringValue
 * scans every member of T for a matching attribute value and returns that member's name.
 */
using System;

namespace QUABEREL
{
    class OldStringValue : Attribute
    {
        private string _value;

        public OldStringValue(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }
    }

    static class OldStringEnum
    {
        public static string TranslateOldStringValue<T>(string value)
        {
            string result = string.Empty;

            foreach(Enum enumVal in Enum.GetValues(typeof(T)))
            {
                if (value == OldStringEnum.GetOldStringValue(enumVal))
                {
                    result = enumVal.ToString();
                    break;
                }
            }

            return result;
        }

        public static string GetOldStringValue(Enum value)
        {
            // Returns the given "OldStringValue" attribute assigned to an enumerable value

            string output = null;
            OldStringValue[] attrs =
            value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(OldStringValue), false) as OldStringValue[];
            // A member without the attribute yields null; TranslateOldStringValue returns an empty
            // string when no member matches.
            if (attrs.Length > 0)
            {
                output = attrs[0].Value;
            }
            return output;
        }
    }

}
