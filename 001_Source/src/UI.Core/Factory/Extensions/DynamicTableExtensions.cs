using System.Collections.Generic;
using System.Data;
using System.Linq;
using Configuration.Generator.Shared.XmlModels;
using UI.Core.Factory.Controls;

namespace UI.Core.Factory.Extensions
{
    public static class DynamicTableExtensions
    {
        public static void FillColumnsAndRows(this DataTable dataTable, IList<TableControlColumn> columns, IList<ControlBase[]> columnItems)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                DataColumn column;
                // A column whose items are all null keeps the default string type.
                if (columnItems[i].All(x => x == null))
                {
                    column = new DataColumn(columns[i].Name)
                    {
                        AllowDBNull = true
                    };
                }
                else
                {
                    // The first non-null item's runtime type sets the column type, so the later
                    // items must fit it.
                    column = new DataColumn(columns[i].Name, columnItems[i].First(x => x != null).GetType())
                    {
                        AllowDBNull = true
                    };
                }

                dataTable.Columns.Add(column);
            }

            // Row count comes from the first column's UiControls, so columns must not be empty,
            // and every columnItems entry needs at least that many items.
            for (int i = 0; i < columns[0].UiControls.Count; i++)
            {
                var dataRow = new object[columns.Count];
                for (int j = 0; j < columns.Count; j++)
                {
                    dataRow[j] = columnItems[j][i];
                }

                dataTable.Rows.Add(dataRow);
            }
        }
    }
}
