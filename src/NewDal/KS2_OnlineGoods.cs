/*
 * Reads and writes online-shop goods listings, mainly in KS2_OnlineGoods, plus the time-stock,
 * goods-relate, multi-point, barcode-correspondence, O2o and goods-upload tables. Most public
 * methods open their own connection, copy a caller's DataTable into a server temp table with
 * DataTableToSqlTmpTable, and run SQL built in a StringBuilder that joins that temp table against
 * the permanent tables. The save paths for KS2_OnlineGoods and KS2_MultiPointOnlineGoods first
 * pass through a public method that prepares LastSyncQuantity in the temp table, then through a
 * private helper that deletes and re-inserts listings, so the temp table must stay alive on the
 * same connection between the two. The column lists for KS2_OnlineGoods adapt to the database
 * through the static OnlineGoodsExistColumn map. Failures are usually logged with the SQL text and
 * rethrown, while methods returning ResultDataSet or ResultObject report Code -500 with a message
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Torvoza.Kingshop.Dal.Tool;
using Torvoza.Eip.DAL.Controls;
using Torvoza.Kingshop.Dal.KSCustomer;
using Torvoza.Kingshop.NewDal;
using Torvoza.Kingshop.Dal.KSCommon;
using System.Data.Common;


namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Instances hold no fields, so a new instance can be created for each call. The only state
    /// shared across calls is the static column map, which every save and template method reads.
    /// </summary>
    public class KS2_OnlineGoods
    {
        /// <summary>
        /// Filled once, when the type is first used, by asking the database which optional columns
        /// KS2_OnlineGoods has, so a column added later is only seen after the process restarts.
        /// Keys are written exactly as they appear in SQL column lists, which is why Long is
        /// bracketed. Code that compares a key with DataTable column names trims the brackets
        /// first, so "[Long]" matches a column named Long.
        /// </summary>
        public static Dictionary<string, bool> OnlineGoodsExistColumn = new Dictionary<string, bool>()
        {
            { "biddingNo", Tool.ExistColumn("KS2_OnlineGoods", "biddingNo") },
            { "biddingType", Tool.ExistColumn("KS2_OnlineGoods", "biddingType") },
            { "Goods_no", Tool.ExistColumn("KS2_OnlineGoods", "Goods_no") },
            { "ColorID", Tool.ExistColumn("KS2_OnlineGoods", "ColorID") },
            { "[Long]", Tool.ExistColumn("KS2_OnlineGoods", "Long") },
            { "Size", Tool.ExistColumn("KS2_OnlineGoods", "Size") },
            { "WebStatus", Tool.ExistColumn("KS2_OnlineGoods", "WebStatus") },
            { "WebEditStatus", Tool.ExistColumn("KS2_OnlineGoods", "WebEditStatus") }
        };

        #region 电商商品 Start
        /// <summary>
        /// Returns an empty DataTable whose columns follow the KS2_OnlineGoods columns present in
        /// this database, named "KS2_OnlineGoods", for callers to fill and hand to the save
        /// methods. The fixed columns are always selected, so a database missing any of them makes
        /// the query fail.
        /// </summary>
        public DataTable CreateOnlineGoodsTB()
        {
           // Properties is probed on every call, unlike the entries of OnlineGoodsExistColumn,
           // which were probed once when the type loaded.
           bool col= Tool.ExistColumn("KS2_OnlineGoods", "Properties");
            #region SQL
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT KSCustomer_ID, Barcode, WebGoods_No, WebGoods_Name, Heavy, WebGoodsNum");
                sb.AppendLine("    , WebBarcodeNum, WebQuantity, GoodsStatus, CanAutoOnSale, Price, ListTime, IsFenxiao,WebFreezeQty,IsGongxiao,WebOrderOccucyQuantity,WebActivityOccucyQuantity, LastSyncQuantity"); 
                sb.AppendLine("    , SkuType");
                if (col)
                {
                    sb.AppendLine(",Properties");
                }

                // The leading comma is only written when at least one optional column exists, so
                // the SELECT list never ends in a stray comma. Example: if only Goods_no and Size
                // exist, ",Goods_no,Size" is appended after SkuType.
                if (OnlineGoodsExistColumn.Count(s => s.Value) > 0)
                {
                    sb.Append(",");
                    sb.AppendLine(string.Join(",", OnlineGoodsExistColumn.Where(s => s.Value).Select(s => s.Key)));
                }
                sb.AppendLine(" FROM KS2_OnlineGoods WITH(NOLOCK)");
                // The always-false filter returns no rows, so only the column schema comes back.
                sb.AppendLine(" WHERE 1 = 2");
                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dtSource = DatabaseService.ExecuteDataSetWithKey(dbCmd);

                    dtSource.Tables[0].TableName = "KS2_OnlineGoods";
                    return dtSource.Tables[0];
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The SQL text is logged with the exception so the exact statement can be
                // inspected, and the exception is then rethrown to the caller.
                Log.Instance.SaveLog("KS2_OnlineGoods(CreateOnlineGoodsTB)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 更新线上及线下库存，并保存电商商品
        /// </summary>
        /// <param name="dtOnLineGoods">电商渠道</param> 
        /// <param name="isAll">是否清除客户下全部商品</param>
        /// <returns>是否保存成功</returns>
        [Obsolete]
        public bool SaveOnlineGoodsByUpdateWebQuantityOption(string ksCustomer_ID, DataTable dtOnLineGoods, bool isAll)
        {
            #region SQL
            // Copies the incoming rows to a temp table, optionally replaces their WebQuantity with
            // the stored one, and then runs the shared delete-and-insert helper. Unlike
            // SaveOnLineGoods it does not preset LastSyncQuantity, so whatever LastSyncQuantity
            // the caller put in the table is what gets inserted.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnLineGoods);
                    // When the customer's KS2_StockSyncBaseOfflineInventory option converts to
                    // true, each incoming row that matches a stored listing on customer,
                    // WebGoodsNum and WebBarcodeNum gets the stored WebQuantity. Re-saving
                    // therefore keeps the quantity already held rather than the downloaded one.
                    // Rows with no stored match keep the incoming value.
                    if (ConvertService.ConvertToBool(new KS2_OptionsProcess().GetOptionsData(ksCustomer_ID, "KS2_StockSyncBaseOfflineInventory")))
                    {
                        sb.Length = 0;
                        sb.AppendLine("UPDATE A SET A.WebQuantity = B.WebQuantity");
                        sb.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                        sb.AppendLine(" INNER JOIN KS2_OnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                        // Only rows of the given customer are rewritten, so rows for other
                        // customers in the same table keep their incoming WebQuantity.
                        sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                        using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();
                        }
                    }


                    // The temp table must still exist here, because the helper reads it for the
                    // delete, insert and relate cleanup. It is dropped only after the helper
                    // returns.
                    SaveOnLineGoods(db, conn, sb, dtOnLineGoods, isAll, tbOnLineGoods);
                    DatabaseService.DropTable(conn, tbOnLineGoods);
                    return true;
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }


        /// <summary>
        /// 保存电商商品
        /// </summary>
        /// <param name="dtOnLineGoods">电商渠道</param>
        /// <param name="isAll">是否清除客户下全部商品</param>
        /// <returns>是否保存成功</returns>
        public bool SaveOnLineGoods(DataTable dtOnLineGoods, bool isAll)
        {
            #region SQL
            // Public entry for saving downloaded listings: it copies the table to a temp table,
            // prepares LastSyncQuantity, and delegates the replace to the private helper of the
            // same name. It returns true whenever no exception occurs.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {                
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Builds the temp table through SqlBulk rather than DatabaseService. The
                    // helper later reads it by name on the same connection.
                    string tbOnLineGoods = SqlBulk.DataTableToSqlTmpTable(db, conn, dtOnLineGoods);

                    //更新临时表指令更新后线上参与比对的数量，不能在保存的时候更新，因为此时库存的更新已经走了新的逻辑，由单独的popupdate批量更新
                    sb.Length = 0;
                    // Every temp row is first set to -1, then rows that match a stored listing on
                    // all three keys take the stored LastSyncQuantity. Example: an incoming SKU
                    // already stored with LastSyncQuantity 5 keeps 5; a SKU seen for the first
                    // time is inserted with -1.
                    sb.AppendLine("UPDATE [" + tbOnLineGoods + "] SET LastSyncQuantity = -1; ");
                    sb.AppendLine("UPDATE A SET A.LastSyncQuantity = B.LastSyncQuantity");
                    sb.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                    sb.AppendLine(" INNER JOIN KS2_OnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
 
                    // The helper deletes the old listings and inserts these rows, so
                    // LastSyncQuantity must be settled before this call.
                    SaveOnLineGoods(db, conn, sb, dtOnLineGoods, isAll, tbOnLineGoods);
                    DatabaseService.DropTable(conn, tbOnLineGoods);
                    return true;
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// Shared replace logic for KS2_OnlineGoods. First, outside any transaction, it upserts
        /// time-window stock rows parsed from multiTimeStocksData. Then, in one transaction, it
        /// deletes the old listings, drops 'delete' rows from the temp table, inserts the rest, and
        /// removes goods-relate rows that no longer have a listing. After the commit it writes a
        /// deletion log unless KS2_Commons.IsVersion30 is true. Precondition: tbOnLineGoods was
        /// built from dtOnLineGoods on conn and has the same columns.
        /// </summary>
        private static void SaveOnLineGoods(Database db, DbConnection conn, StringBuilder sb, DataTable dtOnLineGoods, bool isAll, string tbOnLineGoods)
        {
            #region 电商商品商互动脚本
            DbCommand dbCmd;

            // Properties is decided by the caller's DataTable, not by the database schema, so a
            // table built without that column saves without it even when the database has it.
            bool col = dtOnLineGoods.Columns.Contains("Properties");

            // multiTimeStocksData carries a JSON array per listing. Only rows where it is
            // non-blank are expanded; a table without that column skips the whole time-stock step.
            if (dtOnLineGoods.Columns.Contains("multiTimeStocksData"))
            {
                // The query is deferred, so Count() and the foreach below each evaluate the Where
                // over all rows.
                var enumerable = dtOnLineGoods.AsEnumerable().Where(a => !string.IsNullOrWhiteSpace(ConvertService.ConvertToString(a["multiTimeStocksData"])));
                if (enumerable != null && enumerable.Count() > 0)
                {
                    // 定义和数据库一致的表格
                    DataTable dt = new DataTable();
                    // The columns mirror KS2_OnlineGoodsTimeStocks so the bulk copy lines up.
                    // LastSyncStepStockQuantity and StepStockQuantity stay null here because the
                    // INSERT below computes them.
                    dt.Columns.Add("KSCustomer_ID");
                    dt.Columns.Add("Barcode");
                    dt.Columns.Add("WebGoodsNum");
                    dt.Columns.Add("WebBarcodeNum");
                    dt.Columns.Add("TimeEffect", typeof(decimal));
                    dt.Columns.Add("TimeDesc");
                    dt.Columns.Add("WebStepStockQuantity", typeof(int));
                    dt.Columns.Add("LastSyncStepStockQuantity", typeof(int));
                    dt.Columns.Add("StepStockQuantity", typeof(int));
                    foreach (DataRow dr in enumerable)
                    {
                        string tKSCustomer_ID = ConvertService.ConvertToString(dr["KSCustomer_ID"]);
                        string tBarcode = ConvertService.ConvertToString(dr["Barcode"]);
                        string tWebGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                        string tWebBarcodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                        // Each JSON element becomes one row carrying TimeEffect, TimeDesc and
                        // StepStockQuantity. Example: a listing with two time windows yields two
                        // rows that share its four key values and differ in TimeEffect.
                        var timeStocksTable = Torvoza.Kingshop.Commons.CustomConvert.JsonToDataTable(ConvertService.ConvertToString(dr["multiTimeStocksData"]), "");
                        foreach (DataRow tr in timeStocksTable.Rows)
                        {
                            var dr2 = dt.NewRow();

                            dr2["KSCustomer_ID"] = tKSCustomer_ID;
                            dr2["Barcode"] = tBarcode;
                            dr2["WebGoodsNum"] = tWebGoodsNum;
                            dr2["WebBarcodeNum"] = tWebBarcodeNum;
   
                            dr2["TimeEffect"] = ConvertService.ConvertToDecimal(tr["TimeEffect"]);
                            dr2["TimeDesc"] = ConvertService.ConvertToString(tr["TimeDesc"]);
                            dr2["WebStepStockQuantity"] = ConvertService.ConvertToInt(tr["StepStockQuantity"]);//线上的数量
                            dt.Rows.Add(dr2);
                        }
                    }

                    // dt can only be empty here if every JSON value parsed to no rows; in that
                    // case no SQL is sent.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string timeStocksTableTemp = SqlBulk.DataTableToSqlTmpTable(db, conn, dt);

                        sb.Clear();
                        // Refreshes SkuType on stored listings that match the batch on all three
                        // keys. This statement only runs when some row carries time-stock data,
                        // and it runs before the listings themselves are replaced.
                        sb.AppendLine("UPDATE a SET a.SkuType = b.SkuType ");
                        sb.AppendLine("     FROM KS2_OnlineGoods a ");
                        sb.AppendLine("        INNER JOIN " + tbOnLineGoods + " b ON a.KSCustomer_ID = b.KSCustomer_ID AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum");
                        sb.AppendLine("");
                        // An upsert keyed on customer, Barcode, WebGoodsNum, WebBarcodeNum and
                        // TimeEffect. Existing windows get only their description and online
                        // quantity updated, and the INSERT below adds windows not yet stored.
                        sb.AppendLine("UPDATE a SET TimeDesc = b.TimeDesc, WebStepStockQuantity = b.WebStepStockQuantity ");
                        sb.AppendLine(" FROM KS2_OnlineGoodsTimeStocks a");
                        sb.AppendLine("    INNER JOIN " + timeStocksTableTemp + " b ON a.KSCustomer_ID = b.KSCustomer_ID AND a.Barcode = b.Barcode AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum AND a.TimeEffect = b.TimeEffect ");

                        sb.AppendLine("");
                        sb.AppendLine("INSERT INTO KS2_OnlineGoodsTimeStocks ( KSCustomer_ID, Barcode, WebGoodsNum, WebBarcodeNum ");
                        sb.AppendLine("                            , TimeEffect, TimeDesc, WebStepStockQuantity");
                        sb.AppendLine("                            , LastSyncStepStockQuantity, StepStockQuantity");
                        sb.AppendLine("                            ) ");
                        sb.AppendLine("SELECT a.KSCustomer_ID, a.Barcode, a.WebGoodsNum, a.WebBarcodeNum ");
                        sb.AppendLine("     , a.TimeEffect, a.TimeDesc, a.WebStepStockQuantity  ");   
                        // A new window starts with LastSyncStepStockQuantity -1 and
                        // StepStockQuantity equal to the online quantity. Existing windows keep
                        // both values, because the UPDATE above does not touch them.
                        sb.AppendLine("     , -1 LastSyncStepStockQuantity, a.WebStepStockQuantity StepStockQuantity ");
                        sb.AppendLine("    FROM " + timeStocksTableTemp + " a");
                        sb.AppendLine(" WHERE 1=1  ");
                        sb.AppendLine("    AND NOT EXISTS (SELECT 1 FROM KS2_OnlineGoodsTimeStocks b WHERE a.KSCustomer_ID = b.KSCustomer_ID AND a.Barcode = b.Barcode AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum AND a.TimeEffect = b.TimeEffect) ");
                        // This batch runs before the transaction below begins, so it is outside
                        // that transaction's commit and rollback.
                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.ExecuteNonQuery(dbCmd);
                        }
                    }
                }
            }


            // The listing delete and insert and the relate cleanup all run under this transaction,
            // and it is committed only after all three statements succeed.
            DbTransaction trans = conn.BeginTransaction();          

            // 2. 电商商品
            sb.Length = 0;
            // With isAll, every stored listing of every customer present in the batch is removed,
            // so SKUs missing from the download disappear. Otherwise only stored listings that
            // match an incoming row are replaced.
            if (isAll)
            {
                sb.AppendLine("DELETE [KS2_OnlineGoods]");
                sb.AppendLine("WHERE 2=2");
                sb.AppendLine(" AND KSCustomer_ID in (select distinct KSCustomer_ID from [" + tbOnLineGoods + "] )");
            }
            else
            {
                sb.AppendLine("DELETE [KS2_OnlineGoods]");
                sb.AppendLine("WHERE 2=2");
                // A stored listing matches when customer and WebGoodsNum are equal and either
                // WebBarcodeNum is equal or the customer has PlatformID 36. In the latter case
                // every SKU under that WebGoodsNum is deleted. Example: for a PlatformID 36
                // customer, an incoming goods 100 with SKU 1 removes stored SKUs 1 and 2 of goods
                // 100.
                sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnLineGoods + "] CA");
                sb.AppendLine("            INNER JOIN [KS2_Customer] CB ON CA.KSCustomer_ID = CB.KSCustomer_ID");
                sb.AppendLine("WHERE CA.KSCustomer_ID = [KS2_OnlineGoods].KSCustomer_ID AND CA.WebGoodsNum = [KS2_OnlineGoods].WebGoodsNum AND (CA.WebBarcodeNum = [KS2_OnlineGoods].WebBarcodeNum OR CB.PlatformID = 36))");
                // For PlatformID 38 customers in the batch, every listing still stored after the
                // delete is set to 'instock'. Rows inserted next carry their own GoodsStatus.
                sb.AppendLine("UPDATE A SET A.GoodsStatus = 'instock' ");
                sb.AppendLine(" FROM [KS2_OnlineGoods] A ");
                sb.AppendLine(" INNER JOIN [KS2_Customer] B ON A.KSCustomer_ID = B.KSCustomer_ID ");
                sb.AppendLine(" WHERE B.PlatformID = 38");
                sb.AppendLine("     AND A.KSCustomer_ID IN (SELECT DISTINCT KSCustomer_ID FROM [" + tbOnLineGoods + "] )");

            }
            // This runs after KS2_OnlineGoods has been cleaned, so an incoming row marked 'delete'
            // still removes its stored listing but is never re-inserted.
            sb.AppendLine("DELETE [" + tbOnLineGoods + "]");
            sb.AppendLine("WHERE 2=2");
            sb.AppendLine(" AND GoodsStatus = 'delete' ");
            // The column list here and the SELECT list below must stay in the same order, which is
            // why Properties and the optional columns are appended by identical expressions in
            // both places.
            sb.AppendLine("INSERT INTO [KS2_OnlineGoods](KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
            sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
            sb.AppendLine("                            ,Price,ListTime,IsFenxiao,IsGongxiao,LastSyncQuantity");
            sb.AppendLine("                            , SkuType");
            if (col)
            {
                sb.AppendLine(",Properties");
            }
            // An optional column is included only when the database has it (from the static map)
            // and the incoming table has it too. The key's brackets are trimmed for the DataTable
            // check. Example: the database has Size and WebStatus but the table only has Size, so
            // ",Size" is appended.
            if (OnlineGoodsExistColumn.Count(s => s.Value && dtOnLineGoods.Columns.Contains(s.Key.Trim('[', ']'))) > 0)
            {
                sb.Append(",");
                sb.AppendLine(string.Join(",", OnlineGoodsExistColumn.Where(s => s.Value && dtOnLineGoods.Columns.Contains(s.Key.Trim('[', ']'))).Select(s => s.Key)));
            }

                sb.AppendLine("                            )");
            // DISTINCT removes only rows identical in every selected column. Two rows with the
            // same keys but a different Price are both inserted.
            sb.AppendLine("SELECT DISTINCT KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
            sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
            sb.AppendLine("       ,Price,ListTime,IsFenxiao,IsGongxiao,LastSyncQuantity");
            sb.AppendLine("       , SkuType");
            if (col)
            {
                sb.AppendLine(",Properties");
            }
            if (OnlineGoodsExistColumn.Count(s => s.Value && dtOnLineGoods.Columns.Contains(s.Key.Trim('[', ']'))) > 0)
            {
                sb.Append(",");
                sb.AppendLine(string.Join(",", OnlineGoodsExistColumn.Where(s => s.Value && dtOnLineGoods.Columns.Contains(s.Key.Trim('[', ']'))).Select(s => s.Key)));
            }
            sb.AppendLine("FROM " + tbOnLineGoods);
            using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {

                dbCmd.Connection = conn;
                dbCmd.Transaction = trans;
                dbCmd.ExecuteNonQuery();
            }

            // Only a name is generated here; the SELECT ... INTO below creates the table.
            string tbOnLineGoodsDelete = DatabaseService.NewTempTableName();
            // 3. 删除商品关联中未建立商品关联的那部分
            sb.Length = 0;
            // Collects goods-relate rows of PlatformID 20 customers in the batch whose customer,
            // WebGoodsNum and WebBarcodeNum no longer have a listing after the insert. They are
            // captured into a table so the same set can be deleted and later logged.
            sb.AppendLine("SELECT A.KSCustomer_ID, A.WebGoodsNum, A.WebBarcodeNum, A.SkuOuterID, A.Barcode ");
            sb.AppendLine("INTO [" + tbOnLineGoodsDelete + "] ");
            sb.AppendLine("FROM [KS2_OnlineGoodsRelate] A ");
            sb.AppendLine("INNER JOIN [KS2_Customer] B ON A.KSCustomer_ID = B.KSCustomer_ID ");
            sb.AppendLine("WHERE B.PlatformID = 20 ");
            sb.AppendLine("      AND EXISTS (SELECT 1 FROM [" + tbOnLineGoods + "] CA WHERE CA.KSCustomer_ID = A.KSCustomer_ID) ");
            sb.AppendLine("      AND NOT EXISTS (SELECT 1 ");
            sb.AppendLine("                      FROM [KS2_OnlineGoods] CA");
            sb.AppendLine("                      WHERE CA.KSCustomer_ID = A.KSCustomer_ID AND CA.WebGoodsNum = A.WebGoodsNum ");
            sb.AppendLine("                            AND CA.WebBarcodeNum = A.WebBarcodeNum) ");
            // Relate rows whose WebBarcodeNum is empty, null or equal to WebGoodsNum are never
            // collected, so those relations survive even when the listing is gone.
            sb.AppendLine("      AND NOT (A.WebGoodsNum = A.WebBarcodeNum OR ISNULL(A.WebBarcodeNum, '') = ''); ");
            using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                dbCmd.Transaction = trans;
                dbCmd.ExecuteNonQuery();
            }

            //【这部分是独立产生的，但是仍在一个事务！】
            sb.Length = 0;
            // Deletes by the same three keys used to collect the rows. SkuOuterID and Barcode are
            // captured only for the log.
            sb.AppendLine("DELETE A");
            sb.AppendLine("FROM [KS2_OnlineGoodsRelate] A");
            sb.AppendLine("INNER JOIN [" + tbOnLineGoodsDelete + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum");
            using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                dbCmd.Transaction = trans;
                dbCmd.ExecuteNonQuery();
            }

            trans.Commit();

            // 4. 日志
            if (!KS2_Commons.IsVersion30())
            {
                KS2_OnlineGoodsRelate.WriteDeleteGoodsRelateLogDetail(db, conn, sb, String.Empty, "手动同步库存", "下载后删除货品", tbOnLineGoodsDelete);
            }

            #endregion
        }



        /// <summary>
        /// 保存电商商品
        /// </summary>
        /// <param name="dtOnLineGoods">电商渠道</param> 
        /// <param name="isAll">是否清除客户下全部商品</param>
        /// <returns>是否保存成功</returns>
        public bool SaveOnLineGoods2(DataTable dtOnLineGoods, bool isAll)
        {
            #region SQL
            // A simpler replace of KS2_OnlineGoods without the helper. It has no transaction, no
            // time-stock step, no removal of 'delete' rows and no relate cleanup. The insert list
            // is fixed apart from WebFreezeQty, which is probed on each call.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            bool isExistWebFreezeQty = Torvoza.Fgs.DAL.Generic.ExistColumn("KS2_OnlineGoods", "WebFreezeQty");
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnLineGoods);

                    //更新临时表指令更新后线上参与比对的数量，不能在保存的时候更新，因为此时库存的更新已经走了新的逻辑，由单独的popupdate批量更新
                    sb.Length = 0;
                    // Same LastSyncQuantity preparation as SaveOnLineGoods: -1 for unmatched rows,
                    // the stored value for rows matching all three keys.
                    sb.AppendLine("UPDATE [" + tbOnLineGoods + "] SET LastSyncQuantity = -1; ");
                    sb.AppendLine("UPDATE A SET A.LastSyncQuantity = B.LastSyncQuantity");
                    sb.AppendLine(" FROM [" + tbOnLineGoods + "] A ");
                    sb.AppendLine(" INNER JOIN KS2_OnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }



                    sb.Length = 0;
                    if (isAll)
                    {
                        sb.AppendLine("DELETE [KS2_OnlineGoods]");
                        sb.AppendLine("WHERE 2=2");
                        sb.AppendLine(" AND KSCustomer_ID in (select distinct KSCustomer_ID from [" + tbOnLineGoods + "] )");
                    }
                    else
                    {
                        sb.AppendLine("DELETE [KS2_OnlineGoods]");
                        sb.AppendLine("WHERE 2=2");
                        // Without isAll, a stored listing is replaced only when all three keys
                        // match an incoming row; there is no platform special case here.
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnLineGoods + "] ");
                        sb.AppendLine("WHERE KSCustomer_ID = [KS2_OnlineGoods].KSCustomer_ID AND WebGoodsNum = [KS2_OnlineGoods].WebGoodsNum AND WebBarcodeNum = [KS2_OnlineGoods].WebBarcodeNum )");
                    }


                    sb.AppendLine("INSERT INTO [KS2_OnlineGoods](KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
                    sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("                            ,Price,ListTime,IsFenxiao,LastSyncQuantity");
                    // WebFreezeQty is added to both lists in the same position. When the database
                    // has the column, the incoming table must have it too, or the SELECT from the
                    // temp table fails.
                    if (isExistWebFreezeQty) sb.AppendLine(",WebFreezeQty");
                    sb.AppendLine("                            )");
                    sb.AppendLine("SELECT KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
                    sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("       ,Price,ListTime,IsFenxiao,LastSyncQuantity");
                    if (isExistWebFreezeQty) sb.AppendLine(",WebFreezeQty");
                    sb.AppendLine("FROM " + tbOnLineGoods);
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.ExecuteNonQuery(dbCmd);

                        // The temp table is dropped before returning, while the connection is
                        // still open.
                        DatabaseService.DropTable(conn, tbOnLineGoods);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 根据条码取得统计的上架商品
        /// </summary>
        /// <param name="dtBarcode">表名称与列名称要要一致</param>
        /// <returns>商品数据表</returns>
        public DataTable GetWebGoodsNumByBarcode(DataTable dtBarcode)
        {
            // Passes an empty customer ID, so the incoming table's own KSCustomer_ID values are
            // used and no column is filled in.
            return GetWebGoodsNumByBarcode(dtBarcode, "");
        }

        /// <summary>
        /// 根据条码取得统计的上架商品
        /// </summary>
        /// <param name="dtBarcode">表名称与列名称要要一致</param>
        /// <returns>商品数据表</returns>
        public DataTable GetWebGoodsNumByBarcode(DataTable dtBarcode, string KSCustomer_ID)
        {
            #region SQL
            // Returns, per WebGoodsNum, Barcode, name and WebGoods_No, the summed WebQuantity of
            // listings that are 'instock' with CanAutoOnSale = 1 and whose barcode and customer
            // appear in dtBarcode.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // If dtBarcode has no KSCustomer_ID column it is added to the caller's table.
                    // When no customer ID is given, that column stays null, the equality in the
                    // EXISTS below is never true, and the result is empty.
                    bool b = dtBarcode.Columns.Contains("KSCustomer_ID");
                    if (!b)
                    {
                        dtBarcode.Columns.Add("KSCustomer_ID");
                    }
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    if (!b && !string.IsNullOrEmpty(KSCustomer_ID))
                    {
                        //兼容手调奇门同步库存
                        sb.Length = 0;
                        // Every temp row gets the same customer ID, so the barcodes are looked up
                        // for that single customer.
                        sb.AppendLine("UPDATE " + tbBarcode + " SET KSCustomer_ID=@KSCustomer_ID ");
                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                            db.ExecuteNonQuery(dbCmd);
                        }
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.WebGoodsNum,SUM(ISNULL(WebQuantity,0)) WebQuantity,A.Barcode,A.WebGoods_Name,A.WebGoods_No ");
                    sb.AppendLine("FROM KS2_OnlineGoods A");
                    // The inner join drops listings whose barcode is missing from BarCode. Inside
                    // the EXISTS, B names the temp table; at the outer level, B is BarCode.
                    sb.AppendLine(" INNER JOIN BarCode B ON A.BarCode = B.BarCode");
                    sb.AppendLine("WHERE GoodsStatus='instock' AND CanAutoOnSale=1");
                    sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode AND A.KSCustomer_ID=B.KSCustomer_ID   )");
                    // Goods listed in KS2_NoAutoStockGoods for the same customer are left out,
                    // matched by Goods_No, but only when that table exists.
                    if (Tool.ExistsTable("KS2_NoAutoStockGoods"))
                    {
                        sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_NoAutoStockGoods CA WHERE CA.Goods_No = B.Goods_No AND A.KSCustomer_ID=CA.KSCustomer_ID)");
                    }
                    // ISNULL makes a null WebQuantity count as 0. Example: two listings with the
                    // same group values and quantities 3 and NULL sum to 3.
                    sb.AppendLine("GROUP BY A.WebGoodsNum,A.Barcode,A.WebGoods_Name,A.WebGoods_No ");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet dsRight = db.ExecuteDataSet(dbCmd);
                        DatabaseService.DropTable(conn, tbBarcode);

                        return dsRight.Tables[0];
                    }

                }

            }
            catch (Exception ex)
            {
                // When LogIdentity is SQL, the error is rethrown wrapped in SqlMsgException with
                // the SQL text instead of being logged. Otherwise it is logged and the original
                // exception is rethrown.
                if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.SQL)
                {
                    Log.Instance.SaveLog("KS2_OnlineGoods(GetWebGoodsNumByBarcode)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 根据条码取得统计的上架商品
        /// </summary>
        /// <param name="dtBarcode">表名称与列名称要要一致</param>
        /// <returns>商品数据表</returns>
        public DataTable GetWebBarcodeNumByBarcode(DataTable dtBarcode)
        {
            #region SQL
            // Like GetWebGoodsNumByBarcode, but grouped down to WebBarcodeNum, without the BarCode
            // join or the no-auto-stock filter. dtBarcode must already contain Barcode and
            // KSCustomer_ID columns.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.WebBarcodeNum, A.WebGoodsNum,SUM(ISNULL(WebQuantity,0)) WebQuantity,A.Barcode,A.WebGoods_Name,A.WebGoods_No ");
                    sb.AppendLine("FROM KS2_OnlineGoods A");                    
                    sb.AppendLine("WHERE GoodsStatus='instock' AND CanAutoOnSale=1");
                    sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode AND A.KSCustomer_ID=B.KSCustomer_ID   )");
                    sb.AppendLine("GROUP BY A.WebBarcodeNum, A.WebGoodsNum,A.Barcode,A.WebGoods_Name,A.WebGoods_No ");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet dsRight = db.ExecuteDataSet(dbCmd);
                        DatabaseService.DropTable(conn, tbBarcode);

                        return dsRight.Tables[0];
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetWebBarcodeNumByBarcode)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 获取电商商品(不过滤下架商品,上架商品)
        /// </summary>
        /// <param name="dtBarcode">表名称与列名称要要一致</param>
        /// <returns>商品数据表</returns>
        public DataTable GetAllWebGoodsNumByBarcode(string ksCustomer_ID, DataTable dtBarcode)
        {
            #region SQL
            // Sums WebQuantity per WebGoodsNum for one customer regardless of GoodsStatus or
            // CanAutoOnSale, leaving out listings with IsFenxiao = 1 (a null IsFenxiao counts as
            // 0). A null dtBarcode means all of the customer's listings are summed.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The temp table name stays empty when no table is given. It is used only
                    // inside the same null checks, so no SQL refers to it in that case.
                    string tbBarcode = string.Empty;
                    if (dtBarcode != null)
                    {
                        tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.WebGoodsNum,SUM(ISNULL(WebQuantity,0)) WebQuantity ");
                    sb.AppendLine("FROM KS2_OnlineGoods A");
                    sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID AND ISNULL(A.IsFenxiao, 0) = 0");
                    if (dtBarcode != null)
                    {
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode )");
                    }
                    sb.AppendLine("GROUP BY A.WebGoodsNum");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "@KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        DataSet dsRight = db.ExecuteDataSet(dbCmd);
                        if (dtBarcode != null)
                        {
                            DatabaseService.DropTable(conn, tbBarcode);
                        }

                        return dsRight.Tables[0];
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetAllWebGoodsNumByBarcode)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 根据条码取得统计的上架商品
        /// </summary>
        /// <param name="dtBarcode">表名称与列名称要要一致</param>
        /// <returns>商品数据表</returns>
        public DataTable GetAllWebBarcodeNumByBarcode(DataTable dtBarcode, string KSCustomer_ID)
        {
            #region SQL
            // Same as GetAllWebGoodsNumByBarcode but summed per WebBarcodeNum, so each SKU gets
            // its own total.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbBarcode = string.Empty;
                    if (dtBarcode != null)
                    {
                        tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.WebBarcodeNum,SUM(ISNULL(WebQuantity,0)) WebQuantity ");
                    sb.AppendLine("FROM KS2_OnlineGoods A");                    
                    sb.AppendLine("WHERE 2=2 AND ISNULL(A.IsFenxiao, 0) = 0 AND A.KSCustomer_ID = @KSCustomer_ID");
                    if (dtBarcode != null)
                    {
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] B WHERE A.Barcode = B.Barcode )");
                    }
                    sb.AppendLine("GROUP BY A.WebBarcodeNum");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        DataSet dsRight = db.ExecuteDataSet(dbCmd);
                        if (dtBarcode != null)
                        {
                            DatabaseService.DropTable(conn, tbBarcode);
                        }

                        return dsRight.Tables[0];
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetAllWebBarcodeNumByBarcode)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 按指定的条码取得分销商品
        /// </summary>
        /// <param name="ksCustomer_ID">客户编码</param>
        /// <param name="dtBarcode">条码数据表</param>
        /// <returns>分销商品数据表</returns>
        public DataTable GetFenxiaoNumIdByBarcode(string ksCustomer_ID, DataTable dtBarcode)
        {
            #region SQL
            // Returns the distinct WebGoodsNum values, as NumId, of the customer's listings marked
            // IsFenxiao = 1 whose barcode is in dtBarcode.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);

                    sb.Length = 0;
                    // A clustered index on Barcode supports the EXISTS lookup below. dtBarcode
                    // must therefore have a Barcode column, or this statement fails.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tbBarcode + " ON [" + tbBarcode + "](Barcode)");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.WebGoodsNum AS NumId");
                    // NOLOCK reads without taking shared locks, so rows from uncommitted writes
                    // can appear.
                    sb.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] CA WHERE A.Barcode = CA.Barcode)");
                    sb.AppendLine(" AND A.IsFenxiao = 1");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        DataSet dsFenxiao = db.ExecuteDataSet(dbCmd);

                        return dsFenxiao.Tables[0];
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.GetNumIdByBarcode(string ksCustomer_ID, DataTable dtBarcode)", ex, sb.ToString());
                throw ex;
            }
            #endregion
            
        }



        /// <summary>
        /// 查找电商商品
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <param name="dsGoods">表数据为表名</param>
        /// <returns></returns>
        public DataSet FindOnLineGoods(DataSet dsFindCondition, DataSet dsGoods)
        {
            #region SQL
            // Returns the listings matching the find conditions that the user may see, each with
            // ActualUsableStockNum computed through the stock procedures and an IsSyncStock flag.
            // The steps build a chain of temp tables on one connection: listings, stock sources,
            // goods, computed stock, per-size rows, per-barcode quantities. Every later step reads
            // tables named by earlier ones.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            string ksCustomerIDList = "";
            string userNo = "";


            // Conditions come as rows with ID and Data. The KSCustomer_ID Data string is kept as
            // given; it is later passed to p_GetUsableStock and stamped onto the stock rows.
            DataRow[] drWhere = dsFindCondition.Tables[0].Select("ID='KSCustomer_ID'");
            if (drWhere.Length != 0)
            {
                ksCustomerIDList = drWhere[0]["Data"].ToString();//客户列表
            }
            DataRow drFind;
            if ((drFind = Torvoza.DataTableEx.Table.FirstRow(dsFindCondition.Tables[0], "ID='userNo'")) != null)
            {
                userNo = ConvertService.ConvertToString(drFind["Data"]).TrimEnd();
            }

            try
            {
                // Only the KSCustomer_ID, Barcode and WebGoods_Name conditions are turned into
                // SQL, mapped to the a-aliased listing columns.
                FindHelper fh = new FindHelper(dsFindCondition);
                fh.AddCondition("KSCustomer_ID", "a.KSCustomer_ID", DbType.AnsiString);
                fh.AddCondition("Barcode", "a.Barcode", DbType.AnsiString);
                fh.AddCondition("WebGoods_Name", "a.WebGoods_Name", DbType.AnsiString);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbNumId = "";
                    // GetRightCustomer returns the name of a table of Customer_IDs the user may
                    // see. It is indexed on Customer_ID because the permission EXISTS below probes
                    // it for every listing.
                    string tbCustomer_ID_Right = new KS2_Customer().GetRightCustomer(userNo, conn);
                    Tool.CreateClusteredIndex(db, conn, sb, tbCustomer_ID_Right, "Customer_ID");
                    // A supplied goods table filters the listings by Goods_No and also becomes the
                    // goods list given to the stock procedures later.
                    if (dsGoods != null)
                    {
                        tbNumId = DatabaseService.DataTableToSqlTmpTable(db, conn, dsGoods.Tables[0]);
                    }
                    string tbOnLineGoods = DatabaseService.NewTempTableName();

                    sb.Length = 0;
                    // The left joins keep listings whose barcode is not in BarCode; those rows
                    // have null Goods_no, ColorID, Long, Size and UnitPrice.
                    sb.AppendLine("SELECT DISTINCT a.KSCustomer_ID,a.Barcode,a.WebGoods_No,a.WebGoods_Name,a.Heavy,a.WebGoodsNum,a.WebBarcodeNum,a.WebQuantity");
                    sb.AppendLine(",a.GoodsStatus,a.CanAutoOnSale,a.Price,a.ListTime,a.IsFenxiao,B.Goods_no,B.ColorID,B.Long,B.Size,g.UnitPrice,a.LastSyncQuantity");
                    sb.AppendLine("INTO [" + tbOnLineGoods + "]");
                    sb.AppendLine(" FROM KS2_OnlineGoods a");
                    sb.AppendLine(" inner join KS2_Customer c on a.KSCustomer_ID=c.KSCustomer_ID");
                    sb.AppendLine(" LEFT JOIN BarCode b ON a.BarCode=b.BarCode");
                    sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No=g.Goods_No");
                    sb.AppendLine(" WHERE 2=2 " + fh.GetConditionSQL());
                    sb.AppendLine(" and EXISTS(SELECT 1 FROM [" + tbCustomer_ID_Right + "] CA WHERE CA.Customer_id = C.Customer_id  OR CA.Customer_id='全部')"); //管理员为权限全部
                    if (dsGoods != null)
                    {
						//序码专用
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbNumId + "] WHERE Goods_No = b.Goods_No)");
                    }
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        foreach (FindParameter fp in fh.Parameters)
                        {
                            db.AddInParameter(dbCmd, fp.Name, fp.DbType, fp.Value);
                        }
                        dbCmd.ExecuteNonQuery();
                    }

                    // 实际客户商品库存
                    string tbStockCustomer = DatabaseService.NewTempTableName();
                    // KS2_Stock rows of Type 1 for the found customers become the customer stock
                    // sources, with Percent defaulting to 1 when null.
                    sb.Length = 0;
                    sb.AppendLine("SELECT StockID AS Customer_ID,ISNULL([Percent],1) AS [Percent]");
                    sb.AppendLine("INTO [" + tbStockCustomer + "]");
                    sb.AppendLine("FROM KS2_Stock");
                    sb.AppendLine("WHERE [Type]=1");
                    sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnLineGoods + "] B WHERE KS2_Stock.KSCustomer_ID = B.KSCustomer_ID)");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    // 实际使用仓库
                    string tbStockWarehouse = DatabaseService.NewTempTableName();
                    // Rows of Type 2 become the warehouse list passed to p_GetUsableStock.
                    sb.Length = 0;
                    sb.AppendLine("SELECT StockID AS Warehouse_No,ISNULL([Percent],1) AS [Percent]");
                    sb.AppendLine("INTO [" + tbStockWarehouse + "]");
                    sb.AppendLine("FROM KS2_Stock");
                    sb.AppendLine("WHERE [Type]=2");
                    sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnLineGoods + "] B WHERE KS2_Stock.KSCustomer_ID = B.KSCustomer_ID)");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    // 当序码表为空时，查找同步不异常商品
                    if (tbNumId.Length == 0)
                    {
                        // The new table holds one Goods_no per goods among the found listings,
                        // including a null Goods_no for listings without a barcode match.
                        tbNumId=DatabaseService.NewTempTableName();
                        sb.Length = 0;
                        sb.AppendLine("SELECT DISTINCT A.Goods_no ");
                        sb.AppendLine("INTO [" + tbNumId + "]");
                        sb.AppendLine("FROM [" + tbOnLineGoods + "] A");
                        sb.AppendLine("WHERE NOT EXISTS (SELECT BarCode FROM KS2_OutOfSyncGoods C WHERE A.KSCustomer_ID = C.KSCustomer_ID AND A.Barcode = C.Barcode)");
                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            dbCmd.ExecuteNonQuery();
                        }
                    }

                    // bOccupy ends true only when an Occupy table exists and has at least one row.
                    // In that case p_GetUsableStock receives the extra KSCustomer_ID parameter.
                    bool bOccupy = Torvoza.Fgs.DAL.Generic.ExistsTable("Occupy");
                    if (bOccupy)
                    {
                        bOccupy = Torvoza.Fgs.DAL.Generic.GetRowCount("Occupy", "") > 0;
                    }
                    string tbStock=DatabaseService.NewTempTableName();
                    // The procedure receives table names rather than data. It must create the
                    // table named tbStock with Customer_ID, Goods_No, ColorID, Long and size
                    // columns, because the next statements read it.
                    using (dbCmd = db.GetStoredProcCommand("p_ReCalcStockByCustomer"))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "DataTable", DbType.AnsiString, tbStock);
                        db.AddInParameter(dbCmd, "GoodsTable", DbType.AnsiString, tbNumId);
                        db.AddInParameter(dbCmd, "Customer", DbType.AnsiString, tbStockCustomer);
                        dbCmd.ExecuteNonQuery();
                    }
                    // 查找可用库存
                    string tbStockUsable=DatabaseService.NewTempTableName();
                    // Writes into the table named tbStockUsable, which later statements read by
                    // Warehouse_No, Goods_No, ColorID, Long and size columns.
                    using (dbCmd = db.GetStoredProcCommand("p_GetUsableStock"))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Warehouse_No", DbType.AnsiString, "");
                        db.AddInParameter(dbCmd, "WarehouseTable", DbType.AnsiString, tbStockWarehouse);
                        db.AddInParameter(dbCmd, "Goods_No", DbType.AnsiString, "");
                        db.AddInParameter(dbCmd, "GoodsTable", DbType.AnsiString, tbNumId);
                        db.AddInParameter(dbCmd, "DataTable", DbType.AnsiString, tbStockUsable);
                        db.AddInParameter(dbCmd, "IsTotal", DbType.Boolean, false);
                        if (bOccupy)
                        {
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerIDList);
                        }
                        dbCmd.ExecuteNonQuery();
                    }

                    //从Size表中转成Row
                    // 数据构造
                    string tbRowSizeQty = DatabaseService.NewTempTableName();

                    sb.Length = 0;
                    // StockType 1 marks rows from customer stock, 2 marks rows from warehouse
                    // stock, and 0 marks the zero padding rows added further down. The size column
                    // list comes from Commons.GetListSizeString.
                    sb.AppendLine("SELECT Customer_ID AS [StockID],1 AS [StockType],Goods_No,ColorID,Long," + Torvoza.Common.Dal.Commons.GetListSizeString(0, "", true, true));
                    sb.AppendLine("INTO [" + tbRowSizeQty + "]");
                    sb.AppendLine("FROM [" + tbStock + "]");
                    sb.AppendLine("GROUP BY Customer_ID,Goods_No,ColorID,Long");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO [" + tbRowSizeQty + "]");
                    sb.AppendLine("SELECT Warehouse_No AS [StockID],2 AS [StockType],Goods_No,ColorID,Long," + Torvoza.Common.Dal.Commons.GetListSizeString(0, "", true, true));
                    sb.AppendLine("FROM [" + tbStockUsable + "]");
                    sb.AppendLine("GROUP BY Warehouse_No,Goods_No,ColorID,Long");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    // Adds a zero row for every color and length of every goods in the goods
                    // table, so each combination exists even without stock. sizeCount must equal
                    // the number of size columns in the row table, because the INSERT has no
                    // column list. Example: with 3 sizes the SELECT ends ",0 S1,0 S2,0 S3".
                    int sizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO [" + tbRowSizeQty + "]");
                    sb.AppendLine("SELECT '',0,g.Goods_no,vcl.colorID,vcl.long");
                    for (int i = 1; i <= sizeCount; ++i)
                    {
                        sb.AppendLine(",0 S" + i.ToString());
                    }
                    sb.AppendLine("FROM [" + tbNumId + "] g");
                    sb.AppendLine("inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    string tbRowSizeQtyFinal = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // All rows get the whole customer list string as KSCustomer_ID. The barcode
                    // filter below keeps the barcodes of the listings found.
                    sb.AppendLine("SELECT @KSCustomerIDList AS KSCustomer_ID,[StockID],[StockType],Goods_No,ColorID,Long," + Torvoza.Common.Dal.Commons.GetListSizeString(0, "", true, true));
                    sb.AppendLine("INTO [" + tbRowSizeQtyFinal + "]");
                    sb.AppendLine("FROM [" + tbRowSizeQty + "]");
                    // Grouping merges the customer, warehouse and padding rows that share StockID,
                    // StockType, goods, color and length, so the conversion below sees one row per
                    // combination.
                    sb.AppendLine("GROUP BY [StockID],[StockType],Goods_No,ColorID,Long");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomerIDList", DbType.AnsiString, ksCustomerIDList);
                        dbCmd.ExecuteNonQuery();
                    }

                    string tbColSizeQty = DatabaseService.NewTempTableName();
                    // p_GetColDataFromSize converts the per-size columns into one row per size in
                    // the table named tbColSizeQty, which the next query reads through its Size
                    // and Quantity columns.
                    using (dbCmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "RowTable", DbType.AnsiString, tbRowSizeQtyFinal);
                        db.AddInParameter(dbCmd, "ColTable", DbType.AnsiString, tbColSizeQty);
                        db.AddInParameter(dbCmd, "IsDelNull", DbType.Boolean, 0);
                        dbCmd.ExecuteNonQuery();
                    }

                    string tbBarCodeQty = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT [StockID],[StockType],B.Barcode,A.Quantity ");
                    sb.AppendLine("INTO [" + tbBarCodeQty + "]");
                    sb.AppendLine("FROM [" + tbColSizeQty + "] A");
                    // Each size row is mapped to its barcode on goods, color, length and size.
                    // Only barcodes of the found listings are kept, and the result is indexed on
                    // Barcode for the joins that follow.
                    sb.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                    sb.AppendLine("WHERE Exists (SELECT 1 FROM [" + tbOnLineGoods + "] C WHERE B.BarCode=C.Barcode )");
                    sb.AppendLine("");
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tbBarCodeQty + " ON [" + tbBarCodeQty + "](Barcode)");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    string tbBarCodeQtyFinal = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // Quantities of all stock sources are summed per barcode, with null counted as
                    // 0. Example: customer stock 4 plus warehouse stock 6 for one barcode gives
                    // 10.
                    sb.AppendLine("SELECT BarCode,SUM(ISNULL(Quantity,0)) Quantity");
                    sb.AppendLine("INTO [" + tbBarCodeQtyFinal + "]");
                    sb.AppendLine("FROM [" + tbBarCodeQty + "]");
                    sb.AppendLine("GROUP BY BarCode");
                    sb.AppendLine("");
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tbBarCodeQtyFinal + " ON [" + tbBarCodeQtyFinal + "](Barcode)");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT a.KSCustomer_ID,a.Barcode,a.WebGoods_No,a.WebGoods_Name,a.Heavy,a.WebGoodsNum,a.WebBarcodeNum,a.WebQuantity");
                    sb.AppendLine(",a.GoodsStatus,case when a.GoodsStatus ='onsale' then '在售' when a.GoodsStatus ='instock' then '在库' else '' end GoodsStatusCN");
                    // ActualUsableStockNum is null when the barcode has no quantity row, because
                    // of the left join. IsSyncStock is 1 when no KS2_OutOfSyncGoods row exists for
                    // the customer and barcode.
                    sb.AppendLine(",a.CanAutoOnSale,a.Price,a.ListTime,a.IsFenxiao, B.Quantity ActualUsableStockNum,CAST(CASE WHEN C.Barcode is NULL THEN 1 ELSE 0 END AS BIT) IsSyncStock,a.LastSyncQuantity ");
                    sb.AppendLine(" FROM [" + tbOnLineGoods + "] A");
                    sb.AppendLine(" LEFT JOIN [" + tbBarCodeQtyFinal + "] B ON A.BarCode = B.BarCode");
                    sb.AppendLine(" LEFT JOIN KS2_OutOfSyncGoods C ON A.KSCustomer_ID = C.KSCustomer_ID AND A.BarCode = C.BarCode ");
                    sb.AppendLine(" WHERE 1 = 1 ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        foreach (FindParameter fp in fh.Parameters)
                        {
                            db.AddInParameter(dbCmd, fp.Name, fp.DbType, fp.Value);
                        }
                        DataSet dsOnLineGoods = db.ExecuteDataSet(dbCmd);
                        dsOnLineGoods.Tables[0].TableName = "KS2_OnlineGoods";

                        return dsOnLineGoods;
                    }

                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(FindOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// Sets GoodsStatus on every SKU stored under the WebGoodsNum for that customer. It returns
        /// true even when no row matched.
        /// </summary>
        public bool UpdateGoodsStatusByWebGoodsNum(string WebGoodsNum, string KSCustomer_ID, string GoodsStatus)
        {
            #region SQL
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_OnlineGoods SET GoodsStatus=@GoodsStatus ");
                    sb.AppendLine("WHERE WebGoodsNum=@WebGoodsNum AND KSCustomer_ID=@KSCustomer_ID ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "GoodsStatus", DbType.AnsiString, GoodsStatus);
                        db.AddInParameter(dbCmd, "WebGoodsNum", DbType.AnsiString, WebGoodsNum);
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        db.ExecuteNonQuery(dbCmd);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.SQL)
                {
                    Log.Instance.SaveLog("KS2_OnlineGoods(UpdateGoodsStatusByWebGoodsNum)", ex, sb.ToString());
                }
                else
                {
                    throw new SqlMsgException(ex, sb.ToString());
                }
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 保存1688线上商品
        /// </summary>
        /// <param name="dtOnLineGoods">1688线上商品</param>
        /// <returns>是否保存成功</returns>
        public bool SaveOnLineGoods1688(DataTable dtOnLineGoods)
        {
            #region SQL
            // For every customer in the batch, replaces all KS2_BarCodeCorresponding rows with the
            // distinct incoming mappings. It then copies WebQuantity into KS2_OnlineGoods,
            // matching on WebBarCodeNum and customer only. The three statements run as one batch
            // without a transaction.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnLineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnLineGoods);

                    // 1. 电商对应商品表
                    sb.Length = 0;
                    sb.AppendLine("DELETE [KS2_BarCodeCorresponding]");
                    sb.AppendLine("WHERE 2=2");
                    sb.AppendLine(" AND KSCustomer_ID in (select distinct KSCustomer_ID from [" + tbOnLineGoods + "] )");
                    sb.AppendLine("INSERT INTO [KS2_BarCodeCorresponding](KSCustomer_ID,WebGoods_No,WebGoodsNum,WebGoods_Name,BarCode,WebBarCodeNum)");
                    sb.AppendLine("SELECT DISTINCT KSCustomer_ID,WebGoods_No,WebGoodsNum,WebGoods_Name,BarCode,WebBarCodeNum");
                    sb.AppendLine("FROM " + tbOnLineGoods);
                    sb.AppendLine("UPDATE A SET A.WebQuantity=B.WebQuantity FROM KS2_OnlineGoods A INNER JOIN " + tbOnLineGoods + " B ON A.WebBarCodeNum=B.WebBarCodeNum AND A.KSCustomer_ID=B.KSCustomer_ID ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.ExecuteNonQuery(dbCmd);
                        DatabaseService.DropTable(conn, tbOnLineGoods);

                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 查找1688线上商品
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <param name="dsGoods">表数据为表名</param>
        /// <returns></returns>
        public DataSet FindOnLineGoods1688(DataSet dsFindCondition, DataSet dsGoods)
        {
            #region SQL
            // Searches KS2_BarCodeCorresponding, with the customer matched by "=", and adds
            // barcode attributes and UnitPrice through left joins, so mappings whose barcode is
            // unknown still appear. The result table is named "KS2_OnlineGoods1688".
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();

            try
            {
                FindHelper fh = new FindHelper(dsFindCondition);
                fh.AddCondition("KSCustomer_ID", "a.KSCustomer_ID", DbType.AnsiString, "=");
                fh.AddCondition("Barcode", "a.Barcode", DbType.AnsiString);
                fh.AddCondition("WebGoods_Name", "a.WebGoods_Name", DbType.AnsiString);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbNumId = "";
                    if (dsGoods != null)
                    {
                        tbNumId = DatabaseService.DataTableToSqlTmpTable(db, conn, dsGoods.Tables[0]);
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.*,B.Goods_no,B.ColorID,B.Long,B.Size,g.UnitPrice ");
                    sb.AppendLine(" FROM KS2_BarCodeCorresponding a");
                    sb.AppendLine(" LEFT JOIN BarCode b ON a.BarCode=b.BarCode");
                    sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No=g.Goods_No");
                    sb.AppendLine(" WHERE 2=2 " + fh.GetConditionSQL());
                    if (dsGoods != null)
                    {
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbNumId + "] WHERE Goods_No = b.Goods_No)");
                    }
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        foreach (FindParameter fp in fh.Parameters)
                        {
                            db.AddInParameter(dbCmd, fp.Name, fp.DbType, fp.Value);
                        }
                        DataSet ds = db.ExecuteDataSet(dbCmd);
                        ds.Tables[0].TableName = "KS2_OnlineGoods1688";

                        return ds;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(FindOnLineGoods1688)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 根据客户取得同步过的商品信息
        /// </summary>
        /// <param name="KSCustomer_ID">客户ID</param>
        /// <returns>记录表</returns>
        public DataTable GetOnLineGoods(string KSCustomer_ID)
        {
            #region SQL
            // Returns the identifying columns of every listing stored for one customer, with no
            // status filter.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    #region SQL
                    sb.AppendLine("SELECT A.Barcode");
                    sb.AppendLine("    , A.WebBarcodeNum");
                    sb.AppendLine("    , A.WebGoodsNum");
                    sb.AppendLine("    , A.WebGoods_Name");
                    sb.AppendLine("    , A.WebGoods_No");
                    sb.AppendLine("    , A.KSCustomer_ID");

                    sb.AppendLine(" FROM KS2_OnlineGoods A");

                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    #endregion
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        DataSet dsOnLineGoods = db.ExecuteDataSet(dbCmd);

                        return dsOnLineGoods.Tables[0];
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }
        #endregion 电商商品 End

        #region 微店商品 Start
        /// <summary>
        /// Returns an empty DataTable with every column of KS2_O2oOnlineGoods, named after that
        /// table, for filling before SaveO2oOnLineGoods.
        /// </summary>
        public DataTable CreateO2oOnlineGoodsTB()
        {
            #region SQL
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 * FROM [KS2_O2oOnlineGoods]");
                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dtSource = DatabaseService.ExecuteDataSetWithKey(dbCmd);
                    dtSource.Tables[0].TableName = "KS2_O2oOnlineGoods";
                    return dtSource.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(CreateO2oOnlineGoodsTB)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 保存微店商品
        /// </summary>
        /// <param name="dtO2oOnlineGoods">微店商品数据表</param>
        /// <returns></returns>
        public bool SaveO2oOnLineGoods(DataTable dtO2oOnlineGoods)
        {
            #region SQL
            // Replaces all KS2_O2oOnlineGoods rows of every O2oCustomerID present in the batch
            // with the incoming rows. Delete and insert run as one batch without a transaction.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbO2oOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtO2oOnlineGoods);
                    sb.Length = 0;
                    sb.AppendLine("DELETE [KS2_O2oOnlineGoods]");
                    sb.AppendLine("WHERE 2=2");
                    sb.AppendLine(" AND [O2oCustomerID] in (select distinct [O2oCustomerID] from [" + tbO2oOnlineGoods + "] )");
                    sb.AppendLine("INSERT INTO [KS2_O2oOnlineGoods](O2oCustomerID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
                    sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("                            ,Price,ListTime");
                    sb.AppendLine("                            )");
                    sb.AppendLine("SELECT O2oCustomerID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum");
                    sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("       ,Price,ListTime");
                    sb.AppendLine("FROM " + tbO2oOnlineGoods);
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.ExecuteNonQuery(dbCmd);
                        DatabaseService.DropTable(conn, tbO2oOnlineGoods);

                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveO2oOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion

        }

        #endregion 微店商品 End

        #region 爱赏商品 Start
        /// <summary>
        /// 保存爱赏商品
        /// </summary>
        /// <param name="KSCustomer_ID">客户编码表</param>
        /// <returns>是否保存成功</returns>
        public bool SaveAMGoods(string KSCustomer_ID)
        {
            #region SQL
            // Rebuilds a customer's listings from the on-sale products of the android_mall tables.
            // Each product row is expanded into color and size pairs, a barcode is looked up for
            // each pair, and then all of the customer's listings are deleted and replaced. It
            // returns false without changing anything when no product qualifies.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            DataTable dt = new DataTable();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.ID,A.ProductID,b.Goods_no,b.Goods_name,salePrice");
                // Each subquery concatenates values as ";x;y", and substring from position 2 drops
                // the leading separator, with the result cut to 4000 characters. Colors and sizes
                // come from two separate reads of the stock table and are later paired by
                // position.
                sb.AppendLine(",substring((");
                sb.AppendLine("select ';'+colorid from android_mall_product_stock ");
                sb.AppendLine("where ProductID=A.ProductID");
                sb.AppendLine("For XML PATH('')),2,4000) as colors");
                sb.AppendLine(",substring((");
                sb.AppendLine("select ';'+size from android_mall_product_stock ");
                sb.AppendLine("where ProductID=A.ProductID");
                sb.AppendLine("For XML PATH('')),2,4000) as sizes");
                sb.AppendLine("FROM android_mall_on_sale A");
                sb.AppendLine("INNER JOIN android_mall_product B ON A.ProductID=B.ID");
                sb.AppendLine("WHERE ISNULL(B.IsDelete,0)=0");
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dt = db.ExecuteDataSet(dbCmd).Tables[0];
                    }
                    if (dt == null || dt.Rows.Count == 0) return false;

                    // The expanded rows go into a temp table created on this same connection, so
                    // the INSERT below can read it.
                    string tbAMOnLineGoodsTemp = AMGoodsConvertColorSize(dt, conn);
                    sb.Length = 0;
                    sb.AppendLine("DELETE [KS2_OnlineGoods]");
                    sb.AppendLine("WHERE KSCustomer_ID=@KSCustomer_ID");
                    sb.AppendLine("INSERT INTO [KS2_OnlineGoods]( KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
                    sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("                            ,Price,ListTime");
                    sb.AppendLine("                            )");
                    // WebGoods_No takes ProductID, WebGoodsNum takes the on-sale ID, and
                    // WebBarcodeNum repeats the barcode. Quantity is 0, status 'onsale',
                    // CanAutoOnSale 0, price salePrice, and ListTime the current server time.
                    // Pairs without a barcode are skipped.
                    sb.AppendLine("SELECT distinct @KSCustomer_ID,A.Barcode,A.ProductID,A.Goods_name,0,A.OnSaleID");
                    sb.AppendLine("       ,A.Barcode,0,'onsale',0,A.salePrice,GetDate()");
                    sb.AppendLine("FROM [" + tbAMOnLineGoodsTemp + "] A");
                    sb.AppendLine("WHERE isNull(a.BarCode,'')<>''");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        dbCmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveAMGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 转成尺码表
        /// </summary>
        /// <param name="dtAM"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        private string AMGoodsConvertColorSize(DataTable dtAM, DbConnection conn)
        {           
            // For each product, the i-th size is paired with the i-th color. Example: colors "R;B"
            // and sizes "M;L" give rows (R, M) and (B, L). Every pair runs its own barcode query
            // with Long fixed to "0", each on a new connection.
            try
            {
                DataTable dtTemp = new DataTable();
                dtTemp.Columns.Add("OnSaleID");                
                dtTemp.Columns.Add("ProductID");
                dtTemp.Columns.Add("Goods_no");
                dtTemp.Columns.Add("Goods_name");
                dtTemp.Columns.Add("salePrice");
                dtTemp.Columns.Add("ColorID");
                dtTemp.Columns.Add("Size");
                dtTemp.Columns.Add("BarCode");
                foreach (DataRow dr in dtAM.Rows)
                {
                    string[] arrayColors = dr["colors"].ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] arraySizes = dr["sizes"].ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < arraySizes.Length; i++)
                    {
                        DataRow drNew = dtTemp.NewRow();
                        drNew["OnSaleID"] = dr["ID"];
                        drNew["ProductID"] = dr["ProductID"];
                        drNew["Goods_no"] = dr["Goods_no"];
                        drNew["Goods_name"] = dr["Goods_name"];                        
                        drNew["salePrice"] = dr["salePrice"];
                        drNew["ColorID"] = arrayColors[i];
                        drNew["Size"] = arraySizes[i];
                        drNew["BarCode"] = GetTop1BarCode(dr["Goods_no"].ToString(), arrayColors[i], "0", arraySizes[i]);
                        dtTemp.Rows.Add(drNew);
                    }
                }
               
                // The temp table is created on the caller's open connection and its name is
                // returned. The fresh Database object is used only to issue that call.
                return DatabaseService.DataTableToSqlTmpTable(DatabaseService.NewDatabase(), conn, dtTemp);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(AMGoodsConvertColorSize)", ex, "");
                throw ex;
            }
        }

        /// <summary>
        /// 创建爱赏临时表(作废)
        /// </summary>
        /// <param name="tbAMTemp">爱赏临时表</param>
        /// <returns>表结构</returns>
        private DataTable GetAMGoodsTemp(out string tbAMTemp, DbConnection conn)
        {
            // Creates a temp table with fixed column types and returns its empty result set; the
            // generated name is handed back through tbAMTemp so later statements on the same
            // connection can use it.
            DbCommand dbCmd;
            Database db = DatabaseService.NewDatabase();
            tbAMTemp = DatabaseService.NewTempTableName();
            DataTable dt = new DataTable();
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("CREATE TABLE [" + tbAMTemp + "](");
                sb.AppendLine("OnSaleID varchar(50),");
                sb.AppendLine("ProductID varchar(50),");
                sb.AppendLine("Goods_no varchar(50),");
                sb.AppendLine("Goods_name varchar(200),");
                sb.AppendLine("salePrice decimal(18,2),");
                sb.AppendLine("ColorID varchar(10),");
                sb.AppendLine("Size varchar(10),");
                sb.AppendLine("BarCode varchar(40)");
                sb.AppendLine(")");
                sb.AppendLine("SELECT * FROM " + tbAMTemp);
                using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    dt = db.ExecuteDataSet(dbCmd).Tables[0];
                }
                return dt;
                
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetAMGoodsTemp)", ex, "");
                throw ex;
            }
        }

        /// <summary>
        /// 取得条码
        /// </summary>
        /// <param name="Goods_No">货号代码</param>
        /// <param name="ColorID">颜色代码</param>
        /// <param name="Long">尺码-长</param>
        /// <param name="Size">尺码-码</param>
        /// <returns>条码</returns>
        private string GetTop1BarCode(string Goods_No, string ColorID, string Long, string Size)
        {
            #region SQL
            // Returns the barcode matching goods, color, length and size, or an empty string when
            // none matches. With TOP 1 and no ORDER BY, which barcode comes back when several
            // match is up to the server.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();

            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT top 1 BarCode FROM BarCode");
                sb.AppendLine("WHERE Goods_No=@Goods_No");
                sb.AppendLine("AND ColorID=@ColorID");
                sb.AppendLine("AND Long=@Long");
                sb.AppendLine("AND Size=@Size");
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Goods_No", DbType.AnsiString, Goods_No);
                        db.AddInParameter(dbCmd, "ColorID", DbType.AnsiString, ColorID);
                        db.AddInParameter(dbCmd, "Long", DbType.AnsiString, Long);
                        db.AddInParameter(dbCmd, "Size", DbType.AnsiString, Size);
                        object obj = db.ExecuteScalar(dbCmd);
                        if(obj == null || obj == DBNull.Value)return "";
                        return obj.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(GetTop1BarCode)", ex, "");
                throw ex;
            }
            #endregion
        }


        /// <summary>
        /// 按指定的货号代码取得条码
        /// </summary>
        /// <param name="goodsNo">条码数据表</param>
        /// <returns>条码行数据</returns>
        public DataRow GetBarcodeByGoodsNo(string goodsNo)
        {
            #region SQL
            // Returns the row with the lowest barcode of the goods in ascending order, or null
            // when the goods has no barcode.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    #region SQL
                    sb.AppendLine("SELECT TOP(1) A.Goods_no");
                    sb.AppendLine("    , A.ColorID");
                    sb.AppendLine("    , A.Long");
                    sb.AppendLine("    , A.Size");
                    sb.AppendLine("    , A.BarCode");
                    sb.AppendLine(" FROM BarCode A WITH(NOLOCK)");
                    sb.AppendLine(" WHERE A.Goods_no = @Goods_no");
                    sb.AppendLine(" ORDER BY A.BarCode ASC");
                    #endregion
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Goods_no", DbType.AnsiString, goodsNo);
                        DataSet dsBarcode = db.ExecuteDataSet(dbCmd);

                        return dsBarcode.Tables[0].Rows.Count > 0 ? dsBarcode.Tables[0].Rows[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.GetBarcodeByGoodsNo(string goodsNo)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 按指定的条码取得条码
        /// </summary>
        /// <param name="barcode">条码数据表</param>
        /// <returns>条码行数据</returns>
        public DataRow GetBarcode(string barcode)
        {
            #region SQL
            // Returns the BarCode row for the exact barcode, or null when it is not found.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    #region SQL
                    sb.AppendLine("SELECT A.Goods_no");
                    sb.AppendLine("    , A.ColorID");
                    sb.AppendLine("    , A.Long");
                    sb.AppendLine("    , A.Size");
                    sb.AppendLine("    , A.BarCode");
                    sb.AppendLine(" FROM BarCode A WITH(NOLOCK)");
                    sb.AppendLine(" WHERE A.Barcode = @Barcode");
                    #endregion

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "Barcode", DbType.AnsiString, barcode);
                        DataSet dsBarcode = db.ExecuteDataSet(dbCmd);

                        return dsBarcode.Tables[0].Rows.Count > 0 ? dsBarcode.Tables[0].Rows[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.GetBarcode(string barcode)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 更新在线商品的线上数量
        /// </summary>
        /// <param name="ksCustomer_ID">客户编码</param>
        /// <param name="dtOnlineGoods">在线商品列表</param>
        /// <returns></returns>
        public int UpdateWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods)
        {
            // Passes null for the time-stock results, so only KS2_OnlineGoods quantities are
            // updated.
            return UpdateWebQuantity(ksCustomer_ID, dtOnlineGoods, null);
        }

        /// <summary>
        /// 更新在线商品的线上数量
        /// </summary>
        /// <param name="ksCustomer_ID">客户编码</param>
        /// <param name="dtOnlineGoods">在线商品列表</param>
        /// <param name="dtTimeStocksResult">限时库存返回结果</param>
        /// <returns>更新行数</returns>
        public int UpdateWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods, DataTable dtTimeStocksResult)
        {
            #region SQL
            // Writes the results of a stock push. Time-window results first update
            // LastSyncStepStockQuantity, then each listing of the customer gets WebQuantity and
            // LastSyncQuantity from the incoming row with the same WebBarcodeNum. It returns the
            // number of listing rows the final UPDATE affected.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

					// 更新限时库存同步记录
                    if (dtTimeStocksResult != null && dtTimeStocksResult.Rows.Count > 0)
                    {
                        // dtTimeStocksResult must carry KSCustomer_ID, WebGoodsNum, WebBarcodeNum,
                        // TimeEffect and LastSyncStepStockQuantity; the index covers the four
                        // match keys.
                        string tbTimeStocksResult = DatabaseService.DataTableToSqlTmpTable(db, conn, dtTimeStocksResult);
                        using (dbCmd = db.GetSqlStringCommand("CREATE NonClustered INDEX IX_TimeStocks ON " + tbTimeStocksResult + " (KSCustomer_ID, WebGoodsNum, WebBarcodeNum, TimeEffect)"))
                        {
                            dbCmd.Connection = conn;
                            dbCmd.ExecuteNonQuery();
                        }

                        sb.Clear();
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("     SET a.LastSyncStepStockQuantity = b.LastSyncStepStockQuantity");
                        sb.AppendLine(" FROM KS2_OnlineGoodsTimeStocks a");
                        // Barcode is not part of this match, unlike the upsert in the save helper,
                        // so every window with the same four keys is updated.
                        sb.AppendLine("    INNER JOIN [" + tbTimeStocksResult + "] b ON a.KSCustomer_ID = b.KSCustomer_ID AND a.WebGoodsNum = b.WebGoodsNum AND a.WebBarcodeNum = b.WebBarcodeNum AND a.TimeEffect = b.TimeEffect");
                        sb.AppendLine(" WHERE a.KSCustomer_ID = @KSCustomer_ID");
                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();

                        }
                    }



                    string tbOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    //===创建索引
                    sb.Length = 0;
                    // The index on WebBarcodeNum supports the join below, which matches on that
                    // column alone.
                    sb.AppendLine("CREATE CLUSTERED INDEX IX_WebBarcodeNum ON [" + tbOnlineGoods + "](WebBarcodeNum)");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine(" SET A.WebQuantity = B.WebQuantity");
                    sb.AppendLine("     , A.LastSyncQuantity = B.LastSyncQuantity");
                    // ISNULL treats a null LastSyncQuantity as 0, so a null, -1 or 0 all trigger
                    // the status change.
                    sb.AppendLine("     , A.GoodsStatus = CASE WHEN C.PlatformID = 38 AND ISNULL(B.LastSyncQuantity,0) <= 0 THEN 'instock' ELSE A.GoodsStatus END ");//平台38同步数量为0时改为在库
                    sb.AppendLine(" FROM KS2_OnlineGoods A");
                    // Listings are matched on WebBarcodeNum only, within the customer. If two
                    // incoming rows share a WebBarcodeNum, SQL Server does not define which one
                    // supplies the values.
                    sb.AppendLine(" INNER JOIN [" + tbOnlineGoods + "] B ON A.WebBarcodeNum = B.WebBarcodeNum");
                    sb.AppendLine(" INNER JOIN KS2_Customer C ON A.KSCustomer_ID = C.KSCustomer_ID");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.UpdateWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }
        #endregion 爱赏商品 End

        #region 多点商品 Start
        /// <summary>
        /// 创建多点商品数据表
        /// </summary>
        /// <returns>多点商品数据表</returns>
        public DataTable CreateMultiPointOnlineGoods()
        {
            #region SQL
            // Returns an empty DataTable with every column of KS2_MultiPointOnlineGoods, for
            // filling before SaveMultiPointOnlineGoods.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 * FROM KS2_MultiPointOnlineGoods");
                using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dtSource = DatabaseService.ExecuteDataSetWithKey(dbCmd);
                    dtSource.Tables[0].TableName = "KS2_MultiPointOnlineGoods";
                    return dtSource.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_MultiPointOnlineGoods(CreateMultiPointOnlineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 保存多点商品
        /// </summary> 
        /// <param name="dtMultiPointOnlineGoods">多点商品</param>
        /// <param name="isAll">是否清除客户下全部商品</param>
        /// <returns>是否保存成功</returns>
        public bool SaveMultiPointOnlineGoods(DataTable dtMultiPointOnlineGoods, bool isAll)
        {
            #region SQL
            // Same shape as SaveOnLineGoods for the multi-point table. Unmatched rows get
            // LastSyncQuantity -1, matched rows take the stored value, and the match here includes
            // OnlineArea_ID. The helper then replaces the rows and drops the temp table.
            Database db = DatabaseService.NewDatabase();
            
            StringBuilder sb = new StringBuilder();
            try
            {               
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbMultiPointOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtMultiPointOnlineGoods);

                    sb.Length = 0;
                    sb.AppendLine("UPDATE [" + tbMultiPointOnlineGoods + "] SET LastSyncQuantity = -1; ");
                    sb.AppendLine("UPDATE A SET A.LastSyncQuantity = B.LastSyncQuantity");
                    sb.AppendLine(" FROM [" + tbMultiPointOnlineGoods + "] A ");
                    sb.AppendLine(" INNER JOIN KS2_MultiPointOnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.OnlineArea_ID = B.OnlineArea_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
 

                    SaveMultiPointOnlineGoods(db, conn, sb, isAll, tbMultiPointOnlineGoods);
                    
                    return true;
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveMultiPointOnlineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion 
        }

        /// <summary>
        /// With isAll, it deletes every stored row of each customer and area pair found in the
        /// batch; otherwise only rows matching all four keys. It then removes 'delete' rows from
        /// the temp table and inserts the rest. There is no transaction, and the temp table is
        /// dropped here, so callers must not use it afterwards.
        /// </summary>
        private void SaveMultiPointOnlineGoods(Database db, DbConnection conn, StringBuilder sb, bool isAll, string tbMultiPointOnlineGoods)
        {

            sb.Length = 0;
            if (isAll)
            {
                sb.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                sb.AppendLine("WHERE 2=2");
                sb.AppendLine(" AND EXISTS (select 1 from [" + tbMultiPointOnlineGoods + "] A WHERE A.KSCustomer_ID=KS2_MultiPointOnlineGoods.KSCustomer_ID AND A.OnlineArea_ID=KS2_MultiPointOnlineGoods.OnlineArea_ID  )");
            }
            else
            {
                sb.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                sb.AppendLine("WHERE 2=2");
                sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbMultiPointOnlineGoods + "] ");
                sb.AppendLine("WHERE KSCustomer_ID = [KS2_MultiPointOnlineGoods].KSCustomer_ID AND WebGoodsNum = [KS2_MultiPointOnlineGoods].WebGoodsNum AND WebBarcodeNum = [KS2_MultiPointOnlineGoods].WebBarcodeNum AND OnlineArea_ID = [KS2_MultiPointOnlineGoods].OnlineArea_ID )");
            }
            sb.AppendLine("DELETE [" + tbMultiPointOnlineGoods + "]");
            sb.AppendLine("WHERE 2=2");
            sb.AppendLine(" AND GoodsStatus = 'delete' ");

            //创建多点临时表索引
            DatabaseService.CreateIndex(db, conn, null, tbMultiPointOnlineGoods, "Barcode", "IX_Barcode_" + tbMultiPointOnlineGoods, false);
           
            sb.AppendLine("INSERT INTO [KS2_MultiPointOnlineGoods](KSCustomer_ID,OnlineArea_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum ");
            sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
            sb.AppendLine("                            ,Price,ListTime,IsFenxiao,IsGongxiao,Properties,LastSyncQuantity");
            sb.AppendLine("                            )");
            // An empty or null WebGoodsNum is replaced by the barcode on insert. Example: a row
            // with WebGoodsNum '' and barcode 690123 is stored with WebGoodsNum 690123.
            sb.AppendLine("SELECT DISTINCT KSCustomer_ID,OnlineArea_ID, a.Barcode, WebGoods_No,WebGoods_Name,Heavy, (CASE WHEN ISNULL(a.WebGoodsNum, '') = '' THEN a.Barcode ELSE a.WebGoodsNum END) WebGoodsNum");

            sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
            sb.AppendLine("       ,Price,ListTime,IsFenxiao,IsGongxiao,Properties,LastSyncQuantity");            
            sb.AppendLine("FROM "+ tbMultiPointOnlineGoods + " a");
            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                db.ExecuteNonQuery(dbCmd);

                DatabaseService.DropTable(conn, tbMultiPointOnlineGoods);
            }
        }

        /// <summary>
        /// 更新在线商品的线上数量
        /// </summary>
        /// <param name="ksCustomer_ID">客户编码</param>
        /// <param name="shopNo">线下店铺编码</param>
        /// <param name="dtOnlineGoods">在线商品列表</param>
        /// <returns></returns>
        public int UpdateMultiPointWebQuantity(string ksCustomer_ID, string shopNo, DataTable dtOnlineGoods)
        {
            #region SQL
            // shopNo is used as OnlineArea_ID, so only that area's rows of the customer are
            // updated, matched by WebBarcodeNum. It returns the affected row count.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);
  
                    sb.Length = 0;
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine(" SET A.WebQuantity = B.WebQuantity");
                    sb.AppendLine("     , A.LastSyncQuantity = B.LastSyncQuantity");
                    sb.AppendLine(" FROM KS2_MultiPointOnlineGoods A");                   
                    sb.AppendLine(" INNER JOIN [" + tbOnlineGoods + "] B ON A.WebBarcodeNum = B.WebBarcodeNum");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.OnlineArea_ID = @OnlineArea_ID");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(dbCmd, "OnlineArea_ID", DbType.AnsiString, shopNo);
                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.UpdateMultiPointWebQuantity(string ksCustomer_ID, string shopNo, DataTable dtOnlineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }
        public int UpdateMultiStoreWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods)
        {
            #region SQL
            // Like UpdateMultiPointWebQuantity, but the area comes from each incoming row's
            // OnlineArea_ID, so one call can update several areas of the customer.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    sb.Length = 0;
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine(" SET A.WebQuantity = B.WebQuantity");
                    sb.AppendLine("     , A.LastSyncQuantity = B.LastSyncQuantity");
                    sb.AppendLine(" FROM KS2_MultiPointOnlineGoods A");
                    sb.AppendLine(" INNER JOIN [" + tbOnlineGoods + "] B ON A.WebBarcodeNum = B.WebBarcodeNum AND A.OnlineArea_ID=B.OnlineArea_ID");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.UpdateMultiStoreWebQuantity(string ksCustomer_ID, DataTable dtOnlineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// Fills Goods_no, ColorID, Long, Size and BarCode of the caller's rows in memory by
        /// matching SKU properties against barcodes; nothing is written to permanent tables. The
        /// table needs WebGoods_No, Goods_No, skuPropertiesName and the columns being filled.
        /// </summary>
        public void UpdateGoodsInfoNotDB(DataTable dtOnlineGoods,string ksCustomer_ID)
        {
            #region SQL

            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                var tbOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                // Only the temp copy gets Goods_No: the mapped Goods_No from
                // KS2_BarCodeCorresponding for this customer, or WebGoods_No itself when unmapped.
                // Example: WebGoods_No 'A1' without a mapping joins barcodes of goods 'A1'.
                sb.AppendLine("UPDATE t1 set Goods_No=ISNULL(t2.Goods_No,t1.WebGoods_No) from " + tbOnlineGoods + " t1 LEFT JOIN KS2_BarCodeCorresponding t2 on (t1.WebGoods_No = t2.WebGoods_No and t2.KSCustomer_ID=@KSCustomer_ID)");
                using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    db.ExecuteNonQuery(dbCmd);
                }

                sb.Clear();
                // Loads every barcode of every candidate goods once, tagged with the WebGoods_No
                // it came from and the color name, so the per-row matching below runs in memory.
                sb.AppendLine("select A.Goods_no,A.ColorID,A.Long,A.Size,A.BarCode,CA.WebGoods_No,VGC.Color from BarCode A ");
                sb.AppendLine("INNER JOIN  [" + tbOnlineGoods + "] CA on A.Goods_no=CA.Goods_No ");
                sb.AppendLine("LEFT JOIN vGoodsColor VGC ON A.Goods_No = VGC.Goods_No AND A.ColorID = VGC.ColorID ");
                DataTable allGoodsData;
                using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    allGoodsData= db.ExecuteDataSet(dbCmd).Tables[0];
                }
                // With no candidate barcodes, the caller's rows are left unchanged.
                if(allGoodsData == null || !(allGoodsData.Rows.Count > 0))
                {
                    return;
                }
                foreach (DataRow item in dtOnlineGoods.Rows)
                {
                    string selectWhere = " 1=1 ";
                    // When properties are present, each of the size, color and inner-length keys
                    // adds a filter only if it has a value. Without properties, the row matches on
                    // WebGoods_No alone.
                    if (!string.IsNullOrEmpty(ConvertService.ConvertToString(item["skuPropertiesName"])))
                    {
                        JObject json = null;
                        try
                        {
                            // A value that is not a JSON object makes the cast or parse throw,
                            // which is swallowed, and the row is then skipped without changes.
                            json = (JObject)JsonConvert.DeserializeObject(item["skuPropertiesName"].ToString());
                        }
                        catch (Exception)
                        {
                        }
                      
                        if (json == null)
                        {
                            continue;
                        }
                        string size = ConvertService.ConvertToString(json["尺码"]).Trim().Replace("'", "''");
                        if (!string.IsNullOrEmpty(size))
                        {
                            // The filter is a DataTable.Select expression built by string
                            // concatenation, so quotes in the values are doubled.
                            selectWhere += " AND Size='" + size + "'";
                        }
                        string color = ConvertService.ConvertToString(json["颜色"]).Trim().Replace("'", "''");
                        if (!string.IsNullOrEmpty(color))
                        {
                            selectWhere += " AND (ColorID='" + color + "' OR Color='" + color + "')";//如果网站名称是直接写颜色名的，卡在条码表查询不出来
                        }
                        string longs = ConvertService.ConvertToString(json["内长"]).Trim().Replace("'", "''");
                        if (!string.IsNullOrEmpty(longs))
                        {
                            selectWhere += " AND [long]='" + longs + "'";
                        }
                        selectWhere += " AND WebGoods_No='" + ConvertService.ConvertToString(item["WebGoods_No"]).Trim().Replace("'", "''") + "' ";
                    }
                    else
                    {
                        selectWhere += " AND WebGoods_No='" + ConvertService.ConvertToString(item["WebGoods_No"]).Trim().Replace("'", "''") + "' ";
                    }
                    // Only the first match is used, and allGoodsData has no ORDER BY, so with
                    // several matches the chosen barcode depends on the row order the query
                    // returned.
                    var matchedRows = allGoodsData.Select(selectWhere);
                    if(matchedRows.Length != 0 ) 
                    {
                        // These assignments change the caller's DataTable directly; rows without a
                        // match keep their previous values.
                        item["Goods_no"] = matchedRows[0]["Goods_no"];
                        item["ColorID"] = matchedRows[0]["ColorID"];
                        item["Long"] = matchedRows[0]["Long"];
                        item["Size"] = matchedRows[0]["Size"];
                        item["BarCode"] = matchedRows[0]["BarCode"];
                    }
                }
            }
            #endregion


        }
        #endregion 多点商品 End

        #region 得物
        /// <summary>
        /// 查找得物上架和下架的电商商品
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <returns></returns>
        public DataSet FindOnLineGoodsByDeWu(DataSet dsFindCondition)
        {
            #region SQL
            // Lists KS2_BarCodeCorresponding mappings of customers whose PlatformID is 38, with
            // the customer matched by "=" and an optional goods filter. The result table is named
            // "KS2_OnlineGoods".
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();

            try
            {
                FindHelper fh = new FindHelper(dsFindCondition);
                fh.AddCondition("KSCustomer_ID", "a.KSCustomer_ID", DbType.AnsiString, "=");
                fh.AddCondition("WebGoods_Name", "a.WebGoods_Name", DbType.AnsiString);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("SELECT  A.ID,A.KSCustomer_ID, A.WebGoods_No, A.WebGoods_Name, A.Goods_no FROM KS2_BarCodeCorresponding A");
                    sb.AppendLine(" inner join  KS2_Customer B on A.KSCustomer_ID=b.KSCustomer_ID");
                    sb.AppendLine(" WHERE B.PlatformID=38 " + fh.GetConditionSQL());
                    // 序码
                    string tbGoods = Goods.GetGoodsTable(db, conn, dsFindCondition, false);
                    if (!string.IsNullOrEmpty(tbGoods))
                    {
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbGoods + "] WHERE Goods_No = A.Goods_No)");
                    }

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        foreach (FindParameter fp in fh.Parameters)
                        {
                            db.AddInParameter(dbCmd, fp.Name, fp.DbType, fp.Value);
                        }
                        DataSet ds = db.ExecuteDataSet(dbCmd);
                        ds.Tables[0].TableName = "KS2_OnlineGoods";

                        return ds;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(FindOnLineGoodsByDeWu)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }


        /// <summary>
        /// 按ID删除商品对应关系
        /// </summary>
        /// <param name="ID">商品对应ID</param>
        /// <returns>更新数量</returns>
        public int DeleteBarCodeCorrespondingByID(string ID)
        {
            #region SQL
            // Deletes the mapping with the given ID and returns the affected row count, 0 when
            // none matched.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.AppendLine("DELETE KS2_BarCodeCorresponding WHERE ID=@ID");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "ID", DbType.AnsiString, ID);
                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            #endregion
        }


        /// <summary>
        /// 按ID更新商品对应关系
        /// </summary>
        /// <param name="data">含ID的数据</param>
        /// <returns>更新数量</returns>
        public int UpDateBarCodeCorrespondingByID(DataSet data)
        {
            #region SQL
            // Reads the table named "BarCodeCorresponding" and returns 0 when it is missing or
            // empty. An ID column is added when absent, so the SQL below can always refer to it.
            DataTable dt = data.Tables["BarCodeCorresponding"];
            if (dt == null || !(dt.Rows.Count > 0)) { return 0; }
            if (!dt.Columns.Contains("ID")) { dt.Columns.Add("ID"); }
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string temp = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                    // Rows whose ID matches a stored mapping update it. The rest, including rows
                    // with a null ID, which never equal any stored ID, are inserted without an ID
                    // value.
                    sb.AppendLine("UPDATE t1 set t1.WebGoods_No=t2.WebGoods_No,t1.WebGoods_Name=t2.WebGoods_Name,t1.Goods_no=t2.Goods_no FROM KS2_BarCodeCorresponding t1 ");
                    sb.AppendLine("INNER JOIN "+ temp + " t2 ON t1.ID=t2.ID ");
                    sb.AppendLine("INSERT KS2_BarCodeCorresponding(WebGoods_No,WebGoods_Name,Goods_no,KSCustomer_ID)");
                    sb.AppendLine("SELECT t2.WebGoods_No,t2.WebGoods_Name,t2.Goods_no,t2.KSCustomer_ID FROM  " + temp + " t2 ");
                    sb.AppendLine("LEFT JOIN KS2_BarCodeCorresponding t1 ON t1.ID=t2.ID where t1.ID IS NULL ");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        return db.ExecuteNonQuery(dbCmd);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            #endregion
        }

        /// <summary>
        /// 保存多店商品
        /// </summary> 
        /// <param name="dtOnlineGoods">多店商品</param>
        /// <param name="isAll">是否清除客户下全部商品</param>
        /// <returns>是否保存成功</returns>
        public bool SaveStoreOnlineGoods(DataTable dtOnlineGoods, bool isAll)
        {
            #region SQL
            // Replaces KS2_MultiPointOnlineGoods rows for chain-store customers. Each incoming row
            // is inserted once per KS2_RetailChainWarehouse row of its customer, with WarehouseNo
            // stored as OnlineArea_ID. Example: 10 rows and 2 warehouses give 20 rows; a customer
            // with no warehouse rows has old rows deleted and nothing inserted.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {               
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    //更新临时表指令更新后线上参与比对的数量，不能在保存的时候更新，因为此时库存的更新已经走了新的逻辑，由单独的popupdate批量更新
                    sb.Length = 0;
                    sb.AppendLine("UPDATE [" + tbOnlineGoods + "] SET LastSyncQuantity = -1; ");
                    sb.AppendLine("UPDATE A SET A.LastSyncQuantity = B.LastSyncQuantity");
                    sb.AppendLine(" FROM [" + tbOnlineGoods + "] A ");
                    // The match omits OnlineArea_ID, since the incoming rows carry no area; a key
                    // stored in several areas matches several rows here.
                    sb.AppendLine(" INNER JOIN KS2_MultiPointOnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
 

                    sb.Length = 0;
                    if (isAll)
                    {
                        sb.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                        sb.AppendLine("WHERE 2=2");
                        // isAll removes every area's rows of each customer in the batch; otherwise
                        // rows matching the three keys are removed in every area.
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnlineGoods + "] A WHERE A.KSCustomer_ID=KS2_MultiPointOnlineGoods.KSCustomer_ID )");
                    }
                    else
                    {
                        sb.AppendLine("DELETE [KS2_MultiPointOnlineGoods]");
                        sb.AppendLine("WHERE 2=2");
                        sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tbOnlineGoods + "] ");
                        sb.AppendLine("WHERE KSCustomer_ID = [KS2_MultiPointOnlineGoods].KSCustomer_ID AND WebGoodsNum = [KS2_MultiPointOnlineGoods].WebGoodsNum AND WebBarcodeNum = [KS2_MultiPointOnlineGoods].WebBarcodeNum )");
                    }
                    sb.AppendLine("INSERT INTO [KS2_MultiPointOnlineGoods](KSCustomer_ID, OnlineArea_ID, Barcode, WebGoods_No, WebGoods_Name, Heavy, WebGoodsNum ");
                    sb.AppendLine("                            , WebBarcodeNum, WebQuantity, GoodsStatus, CanAutoOnSale");
                    sb.AppendLine("                            , Price, ListTime, IsFenxiao, IsGongxiao, Properties,LastSyncQuantity");
                    sb.AppendLine("                            )");
                    sb.AppendLine("SELECT DISTINCT A.KSCustomer_ID, B.WarehouseNo, A.Barcode, A.WebGoods_No, A.WebGoods_Name, A.Heavy, A.WebGoodsNum");
                    sb.AppendLine("       , A.WebBarcodeNum, A.WebQuantity, A.GoodsStatus, A.CanAutoOnSale");
                    sb.AppendLine("       , A.Price, A.ListTime, A.IsFenxiao, A.IsGongxiao, A.Properties, A.LastSyncQuantity");
                    sb.AppendLine(" FROM " + tbOnlineGoods+" A");
                    sb.AppendLine(" INNER JOIN KS2_RetailChainWarehouse B ON A.KSCustomer_ID = B.KSCustomer_ID ");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.ExecuteNonQuery(dbCmd);

                        DatabaseService.DropTable(conn, tbOnlineGoods);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_MultiPointOnlineGoods(SaveStoreOnlineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion 
        }
        #endregion

        #region 专营超市平台商品
        /// <summary>
        /// 获取专营超市平台商品
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <returns></returns>
        public ResultDataSet GetSpecialPlatformOnlineGoods(DataSet dsFindCondition)
        {
            #region SQL
            // Lists every barcode of goods not shut out, with IsSynchronism set when the
            // customer's KS2_OnlineGoods listings contain that barcode. It never throws: errors
            // come back as Code -500 and a message, and success is Code 0.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            result.Code = 0;          
            try
            {
                FindHelper fh = new FindHelper(dsFindCondition);
                fh.AddCondition("Barcode", "A.Barcode", DbType.AnsiString, "=");
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbOnLineGoods = DatabaseService.NewTempTableName();
                    //============从KS2_OnlineGoods中检索出来该平台下载的商品
                    sb.Length = 0;
                    // The customer's listings are copied into a temp table carrying a constant 1
                    // in IsSynchronism, so the left join below turns presence into a flag.
                    sb.AppendLine("SELECT A.*,1 IsSynchronism INTO " + tbOnLineGoods + " FROM KS2_OnlineGoods A WHERE A.KSCustomer_ID=@KSCustomer_ID");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, fh.GetDataByID("KSCustomer_ID"));
                        dbCmd.ExecuteNonQuery();
                    }
                    //============End 从KS2_OnlineGoods中检索出来该平台下载的商品
                    // 序码
                    string tbGoods = Goods.GetGoodsTable(db, conn, dsFindCondition, false);

                    //==========检索出来该平台下载在线的商品信息
                    sb.Length = 0;
                    sb.AppendLine("SELECT  CAST(0 AS BIT) as Selected,@KSCustomer_ID KSCustomer_ID ,A.Goods_no, G.Goods_name ,A.ColorID , GC.Color ,");                   
                    sb.AppendLine(" A.Long,A.Size,A.BarCode ,CAST(ISNULL(B.IsSynchronism,0) AS BIT) IsSynchronism");
                    sb.AppendLine("FROM BarCode A");
                    sb.AppendLine("INNER JOIN Goods G ON A.Goods_no=G.Goods_no");
                    sb.AppendLine("LEFT JOIN " + tbOnLineGoods + " B ON A.Barcode=B.BarCode");                    
                    sb.AppendLine("LEFT JOIN vGoodsColor GC on A.Goods_no = GC.Goods_No AND A.ColorID = GC.ColorID");
                    sb.AppendLine("WHERE ISNULL(G.ShutOut,0)=0 ");
                    if (!string.IsNullOrEmpty(tbGoods))
                    {
                        sb.AppendLine("  AND EXISTS( SELECT 1 FROM [" + tbGoods + "] WHERE G.Goods_No = Goods_No ) ");
                    }

                    // An isSynchronism condition of "1" keeps only barcodes already listed, any
                    // other non-empty value keeps only unlisted ones, and an empty value keeps
                    // all.
                    if (!string.IsNullOrEmpty(fh.GetDataByID("isSynchronism")))
                    {
                        if (fh.GetDataByID("isSynchronism").Trim() == "1")
                        {
                            sb.AppendLine("  AND B.BarCode is not null ");
                        }
                        else
                        {
                            sb.AppendLine("  AND B.BarCode is null ");
                        }                        
                    }                                                              
                    // The Barcode condition from FindHelper is appended after the other filters;
                    // its parameters are added to the command together with KSCustomer_ID.
                    sb.AppendLine(fh.GetConditionSQL());

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, fh.GetDataByID("KSCustomer_ID"));
                        foreach (FindParameter fp in fh.Parameters)
                        {
                            db.AddInParameter(dbCmd, fp.Name, fp.DbType, fp.Value);
                        }
                        DataSet ds = db.ExecuteDataSet(dbCmd);
                        ds.Tables[0].TableName = "SpecialPlatformOnlineGoods";
                        result.Result = ds;
                        return result;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineWarehouseGoodsConfig.GetSpecialPlatformOnlineGoods", ex, sb.ToString());
                result.Code = -500;
                result.Message = "未处理异常," + ex.Message + ",详细，描述看日志";
            }
            #endregion
            return result;
        }

        /// <summary>
        /// 保存专营超市平台商品
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ResultObject SaveSpecialPlatformOnlineGoods(DataSet data)
        {
            // A null DataSet or one without tables is rejected with Code -1 before any connection
            // is opened.
            if (data == null || data.Tables.Count == 0)
            {
                return new ResultObject()
                {
                    Code = -1,
                    Message = "保存的数据不能为空"
                };
            }          
            #region SQL
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            DbTransaction trans = null;           
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();

                    // The added column's default is the time when the column is added. The next
                    // SQL replaces it with the stored UpdateTime wherever a listing already
                    // exists.
                    if (!data.Tables[0].Columns.Contains("UpdateTime"))
                    {
                        DataColumn updateTime = new DataColumn();
                        updateTime.ColumnName = "UpdateTime";
                        updateTime.DataType = typeof(DateTime);
                        updateTime.DefaultValue = DateTime.Now;
                        data.Tables[0].Columns.Add(updateTime);
                    }//时间赋值
                    string tbSpecialPlatformOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);
                    trans = conn.BeginTransaction();
                    //保存的数据数据必须是挑选的同步的数据 IsSynchronism
                    //====================保存时间赋值
                    sb.AppendLine("UPDATE A SET A.UpdateTime=ISNULL(B.UpdateTime,GETDATE()) FROM  " + tbSpecialPlatformOnlineGoods + " A LEFT JOIN KS2_OnlineGoods  B ON A.Barcode=B.Barcode AND A.KSCustomer_ID=B.KSCustomer_ID");
                    sb.AppendLine("DELETE A FROM  KS2_OnlineGoods A INNER JOIN " + tbSpecialPlatformOnlineGoods + " B ON A.Barcode=B.Barcode AND A.KSCustomer_ID=B.KSCustomer_ID");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.Transaction = trans;
                        dbCmd.ExecuteNonQuery();
                    }
                    //====================End 保存时间赋值
                    if (!data.Tables[0].Columns.Contains("Goods_No"))
                    {
                        string tbSpecialPlatformOnlineGoodsCopy=DatabaseService.NewTempTableName();
                        //找出货品编码
                        sb.Length = 0;
                        sb.AppendLine("SELECT A.*,B.Goods_No,C.Goods_name INTO "+ tbSpecialPlatformOnlineGoodsCopy + " FROM " + tbSpecialPlatformOnlineGoods+ " A INNER JOIN BarCode B On A.BarCode=B.BarCode");
                        sb.AppendLine("INNER JOIN Goods C On B.Goods_no=C.Goods_no");
                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            dbCmd.Transaction = trans;
                            dbCmd.ExecuteNonQuery();
                            tbSpecialPlatformOnlineGoods = tbSpecialPlatformOnlineGoodsCopy;
                        }
                        //处理ISsynchronism
                        sb.Length = 0;
                        // In this branch, rows marked '是' are converted to '1' so they pass the
                        // IsSynchronism = '1' filter below.
                        sb.AppendLine("UPDATE "+ tbSpecialPlatformOnlineGoods + " SET IsSynchronism='1' WHERE IsSynchronism='是' ");
                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            dbCmd.Transaction = trans;
                            dbCmd.ExecuteNonQuery();
                        }
                    }
                    sb.Length = 0;
                    sb.AppendLine("INSERT KS2_OnlineGoods (KSCustomer_ID,BarCode,WebGoods_No,WebGoodsNum,WebGoods_Name,WebBarcodeNum,Price,UpdateTime)");
                    // Goods_No fills both WebGoods_No and WebGoodsNum, the barcode fills
                    // WebBarcodeNum, and Price comes from Goods.UnitPrice.
                    sb.AppendLine("SELECT A.KSCustomer_ID,A.BarCode,A.Goods_No WebGoods_No,A.Goods_No WebGoodsNum,a.Goods_name WebGoods_Name,A.BarCode WebBarcodeNum,B.UnitPrice,A.UpdateTime FROM " + tbSpecialPlatformOnlineGoods + " A");
                    sb.AppendLine("INNER JOIN Goods B On A.Goods_no=B.Goods_no ");
                    sb.AppendLine("WHERE A.IsSynchronism='1' ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.Transaction = trans;
                        dbCmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                    return new ResultObject()
                    {
                        Code = 0,
                        Message = "保存成功"
                    };
                }
                catch (Exception ex)
                {
                    // On any failure the transaction, if already started, is rolled back and Code
                    // -500 is returned instead of throwing.
                    Log.Instance.SaveLog("KS2_OnlineGoods(SaveSpecialPlatformOnlineGoods)", ex, sb.ToString());
                    if(trans !=null)  trans.Rollback();
                    return new ResultObject()
                    {
                        Code = -500,
                        Message = "未处理异常," + ex.Message + ",详细，描述看日志"
                    };
                }
            }
            #endregion
        }

        /// <summary>
        /// 校验专营超市平台商品
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ResultDataSet CheckSpecialPlatformOnlineGoods(DataTable data)
        {
            #region SQL
            // Checks imported rows and splits them into NotAdoptData, where the 错误信息 column is
            // non-empty, and AdoptData, where it is empty. The input table must have the columns
            // 条形码 and 电商渠道编号.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            /*
             * 需要判断1：电商是否是特殊平台，是否有停用
             * 需要判断2：条形码是否存在
             * */
            ResultDataSet result = new ResultDataSet();
            result.Code = 0;          
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();
                    string tbTempPlatformCode = DatabaseService.NewTempTableName();
                   // A customer is accepted only when its KS2_AccessThridPartType option holds one
                   // of the listed values and its Status is not 1.
                   sb.AppendLine("SELECT B.KSCustomer_ID into "+ tbTempPlatformCode + " FROM KS2_Options A INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID WHERE A.[Key] = 'KS2_AccessThridPartType' AND A.[Data] in ('5','2','6','3') AND ISNULL(B.Status,0)<> 1 ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }
                    //temp数据写入临时表
                    string tb = DatabaseService.DataTableToSqlTmpTable(db, conn, data);
                    string temptb = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // The customer check comes first, so a row with an unknown barcode and an
                    // unaccepted customer reports only the customer error.
                    sb.AppendLine("SELECT A.*,CASE WHEN C.KSCustomer_ID IS NULL THEN '不是特殊平台或者电商渠道已停用' WHEN B.BarCode IS NULL THEN '条形码不存在' ELSE '' END as [错误信息] INTO " + temptb + " FROM " + tb + " A ");
                    sb.AppendLine("LEFT JOIN BarCode B ON  A.条形码=B.BarCode ");
                    sb.AppendLine("LEFT JOIN " + tbTempPlatformCode + " C ON  A.电商渠道编号=C.KSCustomer_ID");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("SELECT * FROM " + temptb + " A where A.错误信息 <> '' ");
                    sb.AppendLine("SELECT * FROM " + temptb + " A where A.错误信息 = '' ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        result.Result = db.ExecuteDataSet(dbCmd);
                        result.Result.Tables[0].TableName = "NotAdoptData";
                        result.Result.Tables[1].TableName = "AdoptData";    
                    }


                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("KS2_OnlineGoods.CheckSpecialPlatformOnlineGoods", ex, sb.ToString());
                    result.Code = -500;
                    result.Message = "未处理异常," + ex.Message + ",详细描述看日志";
                   
                }
            }

            #endregion
            return result;
        }
        #endregion

        #region 上传商品信息
        /// <summary>
        /// 获取上传商品信息
        /// </summary>
        /// <param name="ksCustomer_ID">客户编码</param>
        /// <param name="dsBarcode">条码</param>
        /// <returns>上传商品信息</returns>
        public DataTable getPostOnLineGoodsData(string ksCustomer_ID, DataSet dsBarcode)
        {
            #region SQL
            // Builds the goods information to upload for the barcodes in the first table of
            // dsBarcode. The field list comes from the customer's selected settings, else from the
            // PlatformID '50' base settings, else from a fixed default. The optional SettingTable
            // row with Key IsMergeSizeLong merges length into size.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            DataTable dtBarcode = dsBarcode.Tables[0];

            bool IsMergeSizeLong = false;
            if (dsBarcode.Tables.Contains("SettingTable"))
            {
                DataRow drSizeLong = Torvoza.DataTableEx.Table.FirstRow(dsBarcode.Tables["SettingTable"], "Key='IsMergeSizeLong'");
                if (drSizeLong != null)
                {
                    IsMergeSizeLong = ConvertService.ConvertToBool(drSizeLong["Value"]);
                }           
            }
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                    string fieldNameList = string.Empty;

                    #region 查找客户设置
                    sb.Clear();
                    // STUFF with FOR XML PATH joins the selected field names into one
                    // comma-separated string ordered by SortIndex and removes the leading comma.
                    // No selected rows give an empty result.
                    sb.AppendLine("SELECT STUFF((SELECT ','+[FieldName] ");
                    sb.AppendLine("     FROM KS2_GoodsInfoUploadSetting a");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine("     AND a.KSCustomer_ID = @KSCustomer_ID ");
                    sb.AppendLine("     AND a.SyncSelect = 1 ");
                    sb.AppendLine("ORDER By a.SortIndex ");
                    sb.AppendLine("FOR XML PATH('')),1,1,'') FieldNameList ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        fieldNameList = ConvertService.ConvertToString(db.ExecuteScalar(dbCmd));
                    }
                    #endregion

                    #region 如果没有客户设置，则取平台设置
                    if (string.IsNullOrWhiteSpace(fieldNameList))
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT STUFF((SELECT ','+[FieldName] ");
                        sb.AppendLine("     FROM KS2_GoodsInfoUploadBase a");
                        sb.AppendLine("WHERE 1 = 1");
                        sb.AppendLine("     AND a.PlatformID = '50' ");
                        sb.AppendLine("ORDER By a.SortIndex ");
                        sb.AppendLine("FOR XML PATH('')),1,1,'') FieldNameList ");
                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            fieldNameList = ConvertService.ConvertToString(db.ExecuteScalar(dbCmd));
                        }


                        if (string.IsNullOrWhiteSpace(fieldNameList))
                            fieldNameList = "Barcode,g.Goods_No,ColorID,Size,UnitPrice";
                    }
                    #endregion

                    #region 修改参数
                    if (!string.IsNullOrWhiteSpace(fieldNameList))
                    {
                        // Each Replace only rewrites a name preceded by a comma, so the first
                        // field of the list keeps its raw name. Example: "Barcode,Goods_No,Brand"
                        // becomes "Barcode,a.Goods_No,(CASE ... END) Brand", and the default's
                        // "g.Goods_No" is left alone.
                        fieldNameList = fieldNameList.Replace(",Goods_No", ",a.Goods_No");
                        fieldNameList = fieldNameList.Replace(",ColorID", ",a.ColorID");
                        // Brand and Category output the dictionary code when one is set and fall
                        // back to the goods' own value when the code is empty or missing.
                        fieldNameList = fieldNameList.Replace(",Brand", ",(CASE WHEN LEN(ISNULL(brd.BrandCode, '')) = 0 THEN g.Brand ELSE brd.BrandCode END) Brand");
                        fieldNameList = fieldNameList.Replace(",Category", ",(CASE WHEN LEN(ISNULL(cgy.CategoryCode, '')) = 0 THEN g.Category ELSE cgy.CategoryCode END) Category");
                        if (IsMergeSizeLong)
                        {
                            fieldNameList = fieldNameList.Replace(",Size", ", Rtrim(ISNULL(Long, '')) + Rtrim(ISNULL(Size, '')) AS Size");
                        }
                    }
                    #endregion

                    sb.Clear();
                    // Rows are numbered by barcode order. The inner join with vGoodsColor drops
                    // barcodes whose goods and color pair has no row there.
                    sb.AppendLine("SELECT ROW_NUMBER() OVER (ORDER BY a.Barcode) AS RowNumber, " + fieldNameList + " ");
                    sb.AppendLine("     FROM BarCode a");
                    sb.AppendLine("         INNER JOIN Goods g ON a.Goods_No = g.Goods_No");
                    sb.AppendLine("         INNER JOIN vGoodsColor vgc ON a.Goods_No = vgc.Goods_No AND a.ColorID = vgc.ColorID ");
                    sb.AppendLine("         LEFT JOIN DictBrand brd ON g.Brand = brd.Brand ");
                    sb.AppendLine("         LEFT JOIN DictCategory cgy ON g.Category = cgy.Category ");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine("     AND EXISTS (SELECT 1 FROM [" + tbBarcode + "] b WHERE a.Barcode = b.Barcode)");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet dtGoodsInfoUpload = db.ExecuteDataSet(dbCmd);
                        DatabaseService.DropTable(conn, tbBarcode);
                        return dtGoodsInfoUpload.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(getPostOnLineGoodsData)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// 保存上传商品信息
        /// </summary>
        /// <param name="ksCustomer_ID">客户编码</param>
        /// <param name="dtGoodsInfoUploadStatus">上传商品的信息</param>
        /// <returns>是否保存成功</returns>
        public bool SavePostOnLineGoodsData(string ksCustomer_ID, DataTable dtGoodsInfoUploadStatus)
        {
            #region SQL
            // Records upload results for one customer. dtGoodsInfoUploadStatus needs BarCode, Succ
            // and Msg; every barcode gets a fresh log row, and only successful ones refresh
            // KS2_GoodsInfoUpload.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbGoodsInfoUploadStatus = DatabaseService.DataTableToSqlTmpTable(db, conn, dtGoodsInfoUploadStatus);

                    sb.Clear();
                    sb.AppendLine("DELETE a ");
                    sb.AppendLine("     FROM [KS2_GoodsInfoUploadLog] a ");
                    sb.AppendLine("     WHERE 1 = 1 ");
                    // The parameter inside the EXISTS limits the delete to this customer's log
                    // rows for barcodes in the batch, so earlier results are replaced rather than
                    // piled up.
                    sb.AppendLine("        AND Exists (SELECT 1 FROM [" + tbGoodsInfoUploadStatus + "] WHERE a.KSCustomer_ID = @KSCustomer_ID and a.BarCode = BarCode )");
                    sb.AppendLine("INSERT INTO [KS2_GoodsInfoUploadLog] ");
                    sb.AppendLine("             ( KSCustomer_ID, BarCode, Goods_No, Goods_name, Brand, Category, ColorID, Color, Long, Size, UnitPrice, IsSucceed, LastUpdateTime, Message)");
                    sb.AppendLine("     SELECT @KSCustomer_ID, a.BarCode, bc.Goods_No, g.Goods_name, g.Brand, g.Category, bc.ColorID, vc.Color, bc.Long, bc.Size, g.UnitPrice");
                    sb.AppendLine("             , a.Succ IsSucceed, GETDATE() LastUpdateTime, a.Msg Message");
                    sb.AppendLine("        FROM [" + tbGoodsInfoUploadStatus + "] a");
                    sb.AppendLine("             LEFT JOIN Barcode bc ON a.BarCode = bc.BarCode");
                    sb.AppendLine("             LEFT JOIN vGoodsColor vc ON bc.Goods_No = vc.Goods_No AND bc.ColorID = vc.ColorID");
                    sb.AppendLine("             LEFT JOIN Goods g ON bc.Goods_No = g.Goods_No");
                    sb.AppendLine("     WHERE 1 = 1 ");

                    // Successful barcodes are deleted and re-inserted with the current time; a
                    // failed barcode keeps whatever KS2_GoodsInfoUpload row it had before.
                    sb.AppendLine("DELETE a");
                    sb.AppendLine("     FROM KS2_GoodsInfoUpload a");
                    sb.AppendLine("WHERE 1 = 1 ");
                    sb.AppendLine("     AND a.KSCustomer_ID = @KSCustomer_ID ");
                    sb.AppendLine("     AND EXISTS (SELECT 1 FROM [" + tbGoodsInfoUploadStatus + "] x WHERE a.Barcode = x.Barcode AND x.Succ = 1 )");

                    sb.AppendLine("INSERT INTO [KS2_GoodsInfoUpload]( KSCustomer_ID, BarCode, LastUpdateTime)");
                    sb.AppendLine("     SELECT @KSCustomer_ID, a.BarCode, GETDATE() LastUpdateTime");
                    sb.AppendLine("        FROM [" + tbGoodsInfoUploadStatus + "] a");
                    sb.AppendLine("     WHERE 1 = 1 ");
                    sb.AppendLine("         AND a.Succ = 1 ");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.ExecuteNonQuery(dbCmd);
                        DatabaseService.DropTable(conn, tbGoodsInfoUploadStatus);

                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SavePostOnLineGoodsData)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }
        #endregion

        #region 电商商品上传配置
        /// <summary>
        /// 电商商品上传配置保存
        /// </summary>
        /// <param name="dsData"></param>
        public void PostOnlineGoodsSettingSave(DataSet dsData, string userNo)
        {
            #region SQL
            // Saves the upload field selections for the customers in the first table of dsData
            // inside one transaction. Existing settings of those customers are switched on or off,
            // then missing settings are added from the platform base list. userNo is not used by
            // the SQL.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();

            DbTransaction trans = null;
            DbConnection conn = null;
            try
            {
                conn = db.CreateConnection();
                conn.Open();

                string tbGoodsInfoUploadSetting = DatabaseService.DataTableToSqlTmpTable(db, conn, dsData.Tables[0]);
                trans = conn.BeginTransaction();

                sb.Clear();
                // Existing settings absent from the input, for a customer that appears in it, are
                // switched off by the left join. Example: stored A, B, C with input A Select 1 and
                // B Select 0 ends as A = 1, B = 0, C = 0.
                sb.AppendLine("UPDATE a SET SyncSelect = (CASE WHEN ISNULL(b.[Select], 0) = 1 THEN 1 ELSE 0 END) ");
                sb.AppendLine("     FROM KS2_GoodsInfoUploadSetting a ");
                sb.AppendFormat("       LEFT JOIN [{0}] b ON a.KSCustomer_ID = b.KSCustomer_ID AND a.SyncName = b.SyncName \n", tbGoodsInfoUploadSetting);
                sb.AppendLine("     WHERE 1 = 1 ");
                sb.AppendFormat("       AND Exists (SELECT 1 FROM [{0}] WHERE a.KSCustomer_ID = KSCustomer_ID) \n", tbGoodsInfoUploadSetting);
                using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    dbCmd.Transaction = trans;
                    Tool.ExecuteNonQueryForLog(dbCmd);
                }

                sb.Clear();
                sb.AppendLine("INSERT INTO KS2_GoodsInfoUploadSetting (KSCustomer_ID, SyncSelect, SyncName, FieldName, IsMust, SortIndex) ");
                // Only names sent in the input and not yet stored are inserted, taking SyncSelect
                // directly from the input Select value.
                sb.AppendLine("SELECT kc.KSCustomer_ID, b.[Select] SyncSelect, a.SyncName, a.FieldName, a.IsMust, SortIndex ");
                sb.AppendLine("     FROM KS2_GoodsInfoUploadBase a ");
                sb.AppendLine("        INNER JOIN KS2_Customer kc ON a.PlatformID = kc.PlatformID");
                sb.AppendFormat("       INNER JOIN [{0}] b ON kc.KSCustomer_ID = b.KSCustomer_ID AND a.SyncName = b.SyncName \n", tbGoodsInfoUploadSetting);
                sb.AppendLine("     WHERE 1 = 1 ");
                sb.AppendLine("         AND NOT Exists (SELECT 1 FROM KS2_GoodsInfoUploadSetting WHERE kc.KSCustomer_ID = KSCustomer_ID AND a.SyncName = SyncName)");
                using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    dbCmd.Connection = conn;
                    dbCmd.Transaction = trans;
                    Tool.ExecuteNonQueryForLog(dbCmd);
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.PostOnlineGoodsSettingSave", ex, sb.ToString());
                if (trans != null)
                    trans.Rollback();

                throw ex;
            }
            finally
            {
                // The connection is created outside a using block, so it is released here on both
                // success and failure.
                if (conn != null)
                {
                    conn.Dispose();
                    conn.Close();
                }
            }
            #endregion
        }

        /// <summary>
        /// 电商商品上传配置查找
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <returns></returns>
        public ResultDataSet PostOnlineGoodsSettingFind(DataSet dsFindCondition)
        {
            #region SQL
            // Lists barcodes as uploaded or not uploaded for one customer. An IsSucceed of "1"
            // shows only uploaded, "0" shows only not uploaded, and any other value shows both.
            // IsMergeSizeLong = 1 outputs length and size joined.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            result.Code = 0;

            string sKSCustomerID = string.Empty;
            string sIsSucceed = string.Empty;
            int IsMergeSizeLong = 0;

            try
            {
                FindHelper fh = new FindHelper(dsFindCondition);
                fh.AddCondition("Barcode", "a.Barcode", DbType.AnsiString, "LIKE");

                //参数
                Torvoza.Fgs.DAL.Find.GetValue(dsFindCondition.Tables[0], "KSCustomer_ID", ref sKSCustomerID);
                Torvoza.Fgs.DAL.Find.GetValue(dsFindCondition.Tables[0], "IsSucceed", ref sIsSucceed);
                Torvoza.Fgs.DAL.Find.GetValue(dsFindCondition.Tables[0], "IsMergeSizeLong", ref IsMergeSizeLong);

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbGoodsTable = Goods.GetGoodsTable(db, conn, dsFindCondition, false);
                    string tbGoodsInfoUploadGoods = DatabaseService.NewTempTableName();

                    sb.Clear();
                    // TOP 0 with INTO creates an empty temp table with exactly these column types,
                    // which both inserts below then fill.
                    sb.AppendLine("SELECT TOP 0 CAST(0 AS BIT) AS Selected, a.KSCustomer_ID, a.BarCode, bc.Goods_No, g.Goods_name, g.Brand, g.Category, bc.ColorID, vgc.Color, bc.Long, bc.Size, g.UnitPrice");
                    sb.AppendLine("     , '已同步' IsSucceed, CAST(NULL AS DateTime) LastUpdateTime");
                    sb.AppendLine("    INTO " + tbGoodsInfoUploadGoods);
                    sb.AppendLine("     FROM KS2_GoodsInfoUpload a");
                    sb.AppendLine("         INNER JOIN Barcode bc ON a.BarCode = bc.BarCode");
                    sb.AppendLine("         INNER JOIN Goods g ON bc.Goods_No = g.Goods_No");
                    sb.AppendLine("         INNER JOIN vGoodsColor vgc ON bc.Goods_No = vgc.Goods_No AND bc.ColorID = vgc.ColorID");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        dbCmd.ExecuteNonQuery();
                    }

                    if (sIsSucceed != "0")
                    {
                        sb.Clear();
                        // Uploaded rows come from KS2_GoodsInfoUpload for the customer, so
                        // LastUpdateTime shows the last successful upload.
                        sb.AppendLine("INSERT INTO [" + tbGoodsInfoUploadGoods + "] (Selected, KSCustomer_ID, BarCode, Goods_No, Goods_name, Brand, Category, ColorID, Color, Long, Size, UnitPrice, IsSucceed, LastUpdateTime )");
                        sb.AppendLine("     SELECT CAST(0 AS BIT) AS Selected, a.KSCustomer_ID, a.BarCode, bc.Goods_No, g.Goods_name, g.Brand, g.Category, bc.ColorID, vgc.Color, bc.Long, bc.Size, g.UnitPrice");
                        sb.AppendLine("     , '已同步' IsSucceed,  a.LastUpdateTime");
                        sb.AppendLine("     FROM KS2_GoodsInfoUpload a");
                        sb.AppendLine("         INNER JOIN Barcode bc ON a.BarCode = bc.BarCode");
                        sb.AppendLine("         INNER JOIN Goods g ON bc.Goods_No = g.Goods_No");
                        sb.AppendLine("         INNER JOIN vGoodsColor vgc ON bc.Goods_No = vgc.Goods_No AND bc.ColorID = vgc.ColorID");

                        sb.AppendLine("WHERE 1 = 1 ");
                        sb.AppendLine(fh.GetConditionSQL());// 条形码
                        sb.AppendLine("    AND a.KSCustomer_ID = @KSCustomer_ID "); // 客户
                        if (!string.IsNullOrEmpty(tbGoodsTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + tbGoodsTable + "] WHERE bc.Goods_No = Goods_No ) ");// 序码

                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, sKSCustomerID);
                            foreach (FindParameter fp in fh.Parameters) db.AddInParameter(dbCmd, fp.Name, fp.DbType, fp.Value);
                            dbCmd.ExecuteNonQuery();
                        }

                        fh.Parameters.Clear(); // 必须清除参数集合
                    }

                    if (sIsSucceed != "1")
                    {
                        sb.Clear();
                        sb.AppendLine("INSERT INTO [" + tbGoodsInfoUploadGoods + "] (Selected, KSCustomer_ID, BarCode, Goods_No, Goods_name, Brand, Category, ColorID, Color, Long, Size, UnitPrice, IsSucceed, LastUpdateTime )");
                        // Not-uploaded rows are barcodes with no row in KS2_GoodsInfoUpload,
                        // stamped with the requested customer and a null LastUpdateTime.
                        sb.AppendLine("SELECT CAST(0 AS BIT) AS Selected, @KSCustomer_ID KSCustomer_ID, a.BarCode, a.Goods_No, g.Goods_name, g.Brand, g.Category, a.ColorID, vgc.Color, a.Long, a.Size, g.UnitPrice");
                        sb.AppendLine("         , '未同步' IsSucceed, CAST(NULL AS DATETIME) LastUpdateTime");
                        sb.AppendLine("     FROM BarCode a");
                        sb.AppendLine("         INNER JOIN Goods g ON a.Goods_No = g.Goods_No");
                        sb.AppendLine("         INNER JOIN vGoodsColor vgc ON a.Goods_No = vgc.Goods_No AND a.ColorID = vgc.ColorID");
                        sb.AppendLine("WHERE 1 = 1 ");
                        sb.AppendLine(fh.GetConditionSQL()); // 条形码
                        if (!string.IsNullOrEmpty(tbGoodsTable)) sb.AppendLine("  AND EXISTS( SELECT 1 FROM [" + tbGoodsTable + "] WHERE a.Goods_No = Goods_No ) ");// 序码
                        sb.AppendLine("    AND NOT EXISTS( SELECT 1 FROM KS2_GoodsInfoUpload WHERE a.BarCode = BarCode ) ");

                        using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, sKSCustomerID);
                            foreach (FindParameter fp in fh.Parameters) db.AddInParameter(dbCmd, fp.Name, fp.DbType, fp.Value);
                            dbCmd.ExecuteNonQuery();
                        }
                    }

                    sb.Clear();
                    // When merging, a null length or size counts as empty and both are
                    // right-trimmed. Example: length "32 " and size "M" give "32M".
                    sb.AppendLine("SELECT a.Selected, a.KSCustomer_ID, a.BarCode, a.Goods_No, a.Goods_name, a.Brand, a.Category, a.ColorID, a.Color, a.Long, " + (IsMergeSizeLong == 1 ? "Rtrim(ISNULL(a.Long,'')) + Rtrim(ISNULL(a.Size,''))" : "a.Size") + " AS Size, a.UnitPrice");
                    sb.AppendLine("         , a.IsSucceed, a.LastUpdateTime");
                    sb.AppendLine("    FROM [" + tbGoodsInfoUploadGoods + "] a");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(dbCmd);
                        ds.Tables[0].TableName = "PostOnlineGoodsSettingFind";
                        result.Result = ds;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.PostOnlineGoodsSettingFind", ex, sb.ToString());
                result.Code = -500;
                result.Message = "未处理异常," + ex.Message + ",详细，描述看日志";
            }
            return result;
            #endregion
        }

        /// <summary>
        /// 电商商品上传配置获取配置
        /// </summary>
        /// <param name="sKSCustomerID"></param>
        /// <param name="sUserID"></param>
        /// <returns></returns>
        public ResultDataSet PostOnlineGoodsSettingGetSetting(string sKSCustomerID, string sUserID)
        {
            #region SQL
            // Returns the customer's upload field settings. Names saved for the customer keep
            // their SyncSelect, and base names of the customer's platform not saved yet are added
            // with SyncSelect 1, all ordered by SortIndex. sUserID is not used by the SQL.
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCmd;
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            result.Code = 0;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbGoodsInfoUploadSetting = DatabaseService.NewTempTableName();

                    //获取客户设置
                    sb.Clear();
                    sb.AppendLine("SELECT a.KSCustomer_ID, a.SyncSelect, a.SyncName, a.IsMust, a.SortIndex");
                    sb.AppendLine("    INTO [" + tbGoodsInfoUploadSetting + "]");
                    sb.AppendLine("    FROM KS2_GoodsInfoUploadSetting a");
                    sb.AppendLine("    WHERE a.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("");

                    sb.AppendLine("INSERT INTO [" + tbGoodsInfoUploadSetting + "] ( KSCustomer_ID, SyncSelect, SyncName, IsMust, SortIndex )");
                    sb.AppendLine("SELECT b.KSCustomer_ID, 1 SyncSelect, a.SyncName, a.IsMust, a.SortIndex");
                    sb.AppendLine("    FROM KS2_GoodsInfoUploadBase a");
                    sb.AppendLine("        INNER JOIN KS2_Customer b ON a.PlatformID = b.PlatformID");
                    sb.AppendLine("    WHERE 1 = 1");
                    sb.AppendLine("        AND b.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("        AND NOT EXISTS (SELECT 1 FROM [" + tbGoodsInfoUploadSetting + "] WHERE b.KSCustomer_ID = KSCustomer_ID AND a.SyncName = SyncName) ");

                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, sKSCustomerID);
                        dbCmd.ExecuteNonQuery();
                    }

                    sb.Clear();
                    sb.AppendLine("SELECT a.KSCustomer_ID, a.SyncSelect, a.SyncName, a.IsMust");
                    sb.AppendLine("    FROM [" + tbGoodsInfoUploadSetting + "] a");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine("ORDER BY a.SortIndex");
                    using (dbCmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        dbCmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(dbCmd);
                        ds.Tables[0].TableName = "PostOnlineGoodsSettingGetSetting";
                        result.Result = ds;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.PostOnlineGoodsSettingGetSetting", ex, sb.ToString());
                result.Code = -500;
                result.Message = "未处理异常," + ex.Message + ",详细，描述看日志";
            }
            return result;
            #endregion
        }

        /// <summary>
        /// 保存多点商品
        /// </summary> 
        /// <param name="dtMultiPointOnlineGoods">多点商品</param>
        /// <param name="isAll">是否清除客户下全部商品</param>
        /// <returns>是否保存成功</returns>
        [Obsolete]
        public bool SaveMultiPointOnlineGoodsAndRetainedOfflineInventory(string ksCustomer_ID, DataTable dtMultiPointOnlineGoods, bool isAll, bool isRetainedOfflineInventory)
        {
            #region SQL
            // Optionally keeps stored quantities, then runs the shared multi-point replace. With
            // isRetainedOfflineInventory, matched rows take the stored WebQuantity; unlike
            // SaveMultiPointOnlineGoods, LastSyncQuantity is not preset, so the caller's values
            // are inserted.
            Database db = DatabaseService.NewDatabase();

            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbMultiPointOnlineGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtMultiPointOnlineGoods);


                    if (isRetainedOfflineInventory)
                    {
                        sb.Length = 0;
                        sb.AppendLine("UPDATE A SET A.WebQuantity = B.WebQuantity");
                        sb.AppendLine(" FROM [" + tbMultiPointOnlineGoods + "] A ");
                        // Rows match on customer, area, WebGoodsNum and WebBarcodeNum. Unmatched
                        // rows and rows of other customers keep the incoming WebQuantity.
                        sb.AppendLine(" INNER JOIN KS2_MultiPointOnlineGoods B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.OnlineArea_ID = B.OnlineArea_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum ");
                        sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                        using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            dbCmd.Connection = conn;
                            db.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            dbCmd.ExecuteNonQuery();
                        }
                    }

                    SaveMultiPointOnlineGoods(db, conn, sb, isAll, tbMultiPointOnlineGoods);

                    return true;
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveOnLineGoods)", ex, sb.ToString());
                throw ex;
            }
            #endregion
        }
        #endregion
    }

}
