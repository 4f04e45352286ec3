/*
 * Keeps named parameters, each a MultiCultureParameter holding one text per culture, and writes
 * them all as one XML fragment. GetValue gives null when either the name or the culture is absent.
 * SetValue creates the parameter on first use, then sets the text for that culture.
 */
using System.Collections.Generic;
using System.Text;

namespace Dorvara.Utilities.Database
{
    /// <summary>
    /// Named parameters, each with one text per culture, stored in an XML column as
    /// &lt;color&gt;&lt;fr xml:lang="fr"&gt;text&lt;/fr&gt;&lt;/color&gt; elements.
    /// </summary>
    public class CustomParameters
    {
        public CustomParameters()
        {
            Parameters = new Dictionary<string, MultiCultureParameter>();
        }

        public Dictionary<string, MultiCultureParameter> Parameters { get; private set; }

        public string GetValue( ParamSpecifier ps )
        {
            MultiCultureParameter parameter;
            return Parameters.TryGetValue( ps.ParameterName, out parameter ) ? parameter.GetValue( ps.Culture ) : null;
        }

        public void SetValue( ParamSpecifier ps, string value )
        {
            MultiCultureParameter parameter;
            if ( !Parameters.TryGetValue( ps.ParameterName, out parameter ) )
            {
                Parameters[ps.ParameterName] = parameter = new MultiCultureParameter();
            }
            parameter.SetValue( ps.Culture, value );
        }

        public string AsXml()
        {
            StringBuilder xml = new StringBuilder();
            foreach ( KeyValuePair<string, MultiCultureParameter> pair in Parameters )
            {
                // Each name becomes an element wrapping its cultures' elements, in dictionary
                // order. The name is written unescaped, so it must already be a valid XML element
                // name. For example, color with fr "rouge" gives <color><fr
                // xml:lang="fr">rouge</fr></color>.
                xml.Append( "<" ).Append( pair.Key ).Append( ">" ).Append( pair.Value.AsXml() ).Append( "</" ).Append( pair.Key ).Append( ">" );
            }
            return xml.ToString();
        }
    }
}
