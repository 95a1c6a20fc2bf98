/*
 * Describes one finding of a storage check, with its kind, its text, the source id and the tables
 * and column involved, and can write all of these as one delimited line.
 */
using System;
using Telvovio.General;

namespace Telvovio.Par.Interface
{
    /// <summary>
    /// <para lang="cs">Jedna položka výsledku kontroly</para>
    /// <para lang="en">One item of check result</para>
    /// </summary>
    public class GStorageCheckResultItem
    {
        public GResult Result { get; set; }

        public string Description { get; set; }

        public GString SourceId { get; set; }

        public string SourceTableName { get; set; }

        public string SourceColumnName { get; set; }

        public string SearchedTableName { get; set; }

        public string ToCsvString(string separator)
        {
            // The six values are joined in this fixed order, so this order sets the column order
            // of any line written from an item; Result is written as its enum name.
            return String.Join(separator, Result, Description, SourceId, SourceTableName, SourceColumnName, SearchedTableName);
        }
    }
}
