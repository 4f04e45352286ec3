/*
 * Holds one text per CultureInfo. SetValue replaces any text already stored for that culture,
 * GetValue gives null for a culture with none, and AsXml writes every pair as an element named
 * after the culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;

namespace Dorvara.Utilities.Database
{
    /// <summary>
    /// One text per culture, stored in an XML column as &lt;fr xml:lang="fr"&gt;text&lt;/fr&gt;
    /// elements.
    /// </summary>
    public class MultiCultureParameter
    {
        public MultiCultureParameter()
        {
            Values = new Dictionary<CultureInfo, string>();
        }

        public Dictionary<CultureInfo, string> Values { get; private set; }

        public string GetValue( CultureInfo culture )
        {
            string value;
            return Values.TryGetValue( culture, out value ) ? value : null;
        }

        public void SetValue( CultureInfo culture, string value )
        {
            Values[culture] = value;
        }

        public string AsXml()
        {
            StringBuilder xml = new StringBuilder();
            foreach ( KeyValuePair<CultureInfo, string> pair in Values )
            {
                // The culture's name is used as both the element name and the xml:lang value. Only
                // the text goes through SecurityElement.Escape, so for example fr with a<b gives
                // <fr xml:lang="fr">a&lt;b</fr>.
                xml.Append( "<" ).Append( pair.Key ).Append( " xml:lang=\"" ).Append( pair.Key ).Append( "\">" )
                    .Append( SecurityElement.Escape( pair.Value ) ).Append( "</" ).Append( pair.Key ).Append( ">" );
            }
            return xml.ToString();
        }
    }
}
