/*
 * Loads the XML settings file next to the assembly once and reads text values by element name from
 * its Values and Brand sections.
 */
using System;
using System.Xml.Linq;

namespace Telbeno.Lmo.Common
{
    public class TelbenoConfiguration
    {
        public static TelbenoConfiguration TelbenoConfigurationInstance { get; } = new TelbenoConfiguration();
        readonly XElement document = XElement.Load(new Uri(new Uri(typeof(TelbenoConfiguration).Assembly.CodeBase), "TelbenoConfiguration.xml").LocalPath);

        /// <summary>
        /// A missing key gives null through the string cast.
        /// </summary>
        public string GetSingleValue(string key) => (string)document.Element("Values").Element(key);
        public string GetSingleBrandValue(string key) => (string)document.Element("Brand").Element(key);
    }
}
