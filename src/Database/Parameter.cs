/*
 * Tags which kind of member or Field that Value holds.
 */
using System;

namespace Dorvara.Utilities.Database
{
    public class Parameter
    {
        public ParameterType Type { get; set; }
        public object Value { get; set; }
    }
}
