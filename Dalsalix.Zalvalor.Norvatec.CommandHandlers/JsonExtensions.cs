/*
 * Upper-cases the first letter of every property name in a JSON tree, recursing in place through
 * nested objects and arrays, and leaves plain values unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.Norvatec.CommandHandlers
{
    public static class JsonExtensions
    {

        public static void Capitalize(this JArray jArr)
        {            
            foreach (var item in jArr.ToList())
            {
                if (item is JObject) Capitalize((JObject)item);                    
                else if (item is JArray) Capitalize((JArray)item);
                    
            }
        }

        public static void Capitalize(this JObject jObj)
        {
            // The list is copied because each property is removed and re-appended, which restores
            // the original order. For example, {"a":1,"b":2} becomes {"b":2,"A":1} and then
            // {"A":1,"B":2}. A clash such as {"name":1,"Name":2} makes JObject.Add throw.
            foreach (var prop in jObj.Cast<KeyValuePair<string, JToken>>().ToList())
            {
                jObj.Remove(prop.Key);                                
                var key = prop.Key.Capitalize();
                
                if (prop.Value is JObject)
                {
                    Capitalize((JObject)prop.Value);
                    jObj.Add(key, prop.Value);
                }
                else if (prop.Value is JArray)
                {
                    Capitalize((JArray)prop.Value);
                    
                    jObj.Add(key, prop.Value);
                }
                else
                {
                    jObj.Add(key, prop.Value);
                }
            }
        }

        public static string Capitalize(this string str)
        {
            // An empty JSON property name throws here and aborts the whole walk.
            if (string.IsNullOrEmpty(str))
                throw new ArgumentException("empty string");
            
            var chars = str.ToCharArray();

            // Only the first character changes, using the current culture, so "firstName" becomes
            // "FirstName".
            chars[0] = char.ToUpper(chars[0]);
            return new string(chars);
            
        }
        
    }
}
