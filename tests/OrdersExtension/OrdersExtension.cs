using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Dorsatix.IDO;
using Dorsatix.IDO.DataAccess;

[assembly: IDOExtensionClassAssembly("OrdersExtension")]

namespace OrdersExtension
{
    /// <summary>
    /// The extension class of the test data's Orders IDO.
    /// </summary>
    [IDOExtensionClass("Orders")]
    public class OrdersExtension : ExtensionClassBase
    {
        /// <summary>
        /// The order's quantity times the factor, in qty; 16 when there is no such order.
        /// </summary>
        [IDOMethod]
        public int ScaleQty(int orderNum, decimal factor, ref string qty)
        {
            using (AppDB db = CreateAppDB())
            {
                SqlCommand cmd = db.CreateCommand();
                cmd.CommandText = "SELECT Qty FROM Orders WHERE OrderNum = @OrderNum";
                cmd.Parameters.AddWithValue("@OrderNum", orderNum);
                object value = db.ExecuteScalar(cmd);
                if (value == null)
                    return 16;
                qty = ((decimal)value * factor).ToString(CultureInfo.InvariantCulture);
                return 0;
            }
        }

        /// <summary>
        /// Orders of at least the quantity that the user's IDO filter lets through.
        /// </summary>
        [IDOMethod(MethodFlags.CustomLoad)]
        public DataTable LoadLarge(decimal minQty, string IdoFilter)
        {
            using (AppDB db = CreateAppDB())
            {
                SqlCommand cmd = db.CreateCommand();
                cmd.CommandText = "SELECT OrderNum, Customer FROM Orders AS o WHERE Qty >= @MinQty" +
                    (string.IsNullOrEmpty(IdoFilter) ? "" : " AND " + IdoFilter) + " ORDER BY OrderNum";
                cmd.Parameters.AddWithValue("@MinQty", minQty);
                DataTable table = new DataTable();
                table.Columns.Add("OrderNum", typeof(int));
                table.Columns.Add("Customer", typeof(string));
                using (IDataReader reader = db.ExecuteReader(cmd))
                    while (reader.Read())
                        table.Rows.Add(reader.GetValue(0), reader.GetValue(1));
                return table;
            }
        }
    }
}
