/*
 * Maps MultipleTaxRate to the table MelveVoMultipleTaxesRate and renames no columns; both
 * properties build a new dictionary on every read.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Data;
public class BaseNameCompatibility : Nop.Data.Mapping.INameCompatibility
{
    public Dictionary<Type, string> TableNames => new Dictionary<Type, string>
    {
        { typeof(MultipleTaxRate), "MelveVoMultipleTaxesRate" },
    };

    public Dictionary<(Type, string), string> ColumnName => new ();
}
