/*
 * Maps the two plugin entities to fixed table names for the platform's name lookup, and overrides
 * no column names.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Data
{
    public class BaseNameCompatibility : INameCompatibility
    {
        /// <summary>
        /// Expression-bodied, so each read builds a new dictionary.
        /// </summary>
        public Dictionary<Type, string> TableNames => new()
        {
            [typeof(BillbeeOrderSync)] = "ZENDATRA_BB_OrderSync",
            [typeof(BillbeeLog)] = "ZENDATRA_BB_Log"
        };

        public Dictionary<(Type, string), string> ColumnName => new();
    }
}
