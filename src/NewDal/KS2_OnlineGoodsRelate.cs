/*
 * Reads and writes the KS2_OnlineGoodsRelate table, which links a customer's online goods (keyed
 * by KSCustomer_ID, WebGoodsNum and WebBarcodeNum) to local barcodes or suites. The bulk writes
 * copy the caller's DataTable into a temp table on an opened connection. They then run a fixed
 * sequence of set-based DELETE, UPDATE and INSERT statements against it on that same connection,
 * so the steps must stay in order and on one connection. Save removes rows flagged 'delete' and
 * updates matching rows. For customers with PlatformID 20 it prunes rows missing from the input
 * and logs them through WriteDeleteGoodsRelateLogDetail, then inserts each new key once. Every
 * method builds its SQL in one StringBuilder so its catch block can log the statement that failed
 * before rethrowing.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Holds no fields; each method creates its own Database and connection, so calls share nothing
    /// except the rows they change.
    /// </summary>
    public class KS2_OnlineGoodsRelate
    {

        /// <summary>
        /// 获取空线上货品明细数据表
        /// </summary>
        /// <returns></returns>
        public DataTable GetOnlineGoodsRelateEmpty()
        {
            // The builder is declared outside the try so the catch block can log whatever SQL had
            // been built when the failure happened.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.AppendLine("SELECT KSCustomer_ID, SkuOuterID, WebGoods_No, WebGoods_Name, WebColorID, WebSize, SkuProperties, Heavy, WebGoodsNum");
                    sb.AppendLine("    , WebBarcodeNum, WebQuantity, GoodsStatus, CanAutoOnSale, Price, ListTime, IsFenxiao");
                    sb.AppendLine(" FROM KS2_OnlineGoodsRelate WITH(NOLOCK)");
                    // The always-false predicate returns zero rows but still gives the result its
                    // column names and types. Those are exactly the sixteen columns Save reads
                    // from its input table, so a table of this shape satisfies Save.
                    sb.AppendLine(" WHERE 1 = 2");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        DataSet ds = db.ExecuteDataSet(cmd);

                        // Tables[0] is the only result set of the single SELECT.
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(GetOnlineGoodsRelateEmpty)", ex, sb.ToString());
                // Failures are logged together with the SQL text and then rethrown, so callers
                // still receive the exception.
                throw ex;
            }
        }

        /// <summary>
        /// 获取空拼多多线上货品明细数据表
        /// </summary>
        /// <returns></returns>
        public DataTable GetPDDOnlineGoodsRelateEmpty()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    
                    // SELECT * takes every column of the table, including the twenty extra columns
                    // SavePDDOnlineGoodsRelate reads, so the shape follows any column added to the
                    // table.
                    sb.AppendLine("SELECT * ");
                    sb.AppendLine(" FROM KS2_OnlineGoodsRelate WITH(NOLOCK)");
                    sb.AppendLine(" WHERE 1 = 2");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        DataSet ds = db.ExecuteDataSet(cmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(GetPDDOnlineGoodsRelateEmpty)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 线上货品明细保存
        /// </summary>
        /// <param name="dtOnlineGoodsRelate">线上货品明细数据</param>
        /// <returns></returns>
        public bool Save(string ksCustomer_ID, DataTable dtOnlineGoodsRelate)
        {
            // Defaults isAll to true, so this overload also runs the pruning and deletion-logging
            // step.
            return Save(ksCustomer_ID, dtOnlineGoodsRelate, true);
        }

        /// <summary>
        /// 线上货品明细保存
        /// </summary>
        /// <param name="dtOnlineGoodsRelate">线上货品明细数据</param>
        /// <param name="isAll">是否做全方式处理(即做线上删除处理)</param>
        /// <returns></returns>
        public bool Save(string ksCustomer_ID, DataTable dtOnlineGoodsRelate, bool isAll)
        {
            // The statements must run in this order: delete flagged rows, drop them from the temp
            // table, update matching rows, optionally prune, then insert keys not yet present.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The temp table is created on conn, and every later statement is bound to
                    // this same connection to reach it.
                    string tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoodsRelate);
                    // Only a name is reserved here; the table itself is created later by the
                    // SELECT INTO of the dedupe step.
                    string tmpTableRepeatTotal = DatabaseService.NewTempTableName();

                    // Resetting the builder before each statement means the catch block logs only
                    // the statement that was running.
                    sb.Length = 0;
                    // Matches live rows on the ksCustomer_ID argument, not on the temp row's
                    // KSCustomer_ID, here and in the UPDATE below. Example: an input row with
                    // WebGoodsNum G1, WebBarcodeNum B1 and GoodsStatus 'delete' removes this
                    // customer's live row G1/B1.
                    sb.AppendLine("DELETE A");
                    sb.AppendLine("FROM KS2_OnlineGoodsRelate A");
                    sb.AppendLine("INNER JOIN [" + tmpTable + "] B ");
                    sb.AppendLine("              ON A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("              AND A.WebGoodsNum = B.WebGoodsNum");
                    sb.AppendLine("              AND A.WebBarcodeNum = B.WebBarcodeNum");
                    sb.AppendLine("WHERE 2=2");
                    sb.AppendLine(" AND B.GoodsStatus = 'delete' ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    // The flagged rows must leave the temp table now. Their live rows were just
                    // deleted, so otherwise the final NOT EXISTS would let them be inserted again
                    // with status 'delete'.
                    sb.Length = 0;
                    sb.AppendLine("DELETE [" + tmpTable + "]");
                    sb.AppendLine("WHERE 2=2");
                    sb.AppendLine(" AND GoodsStatus = 'delete' ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                    //修改
                    sb.Length = 0;
                    // Overwrites the data columns of live rows whose key matches a remaining input
                    // row. KSCustomer_ID is not set, and the key columns are set to the values
                    // they were joined on, so keys never change. Barcode and RelateType are not
                    // touched, so a mapping stored by SaveRelate survives this update.
                    sb.AppendLine("UPDATE [KS2_OnlineGoodsRelate]");
                    sb.AppendLine("   SET [SkuOuterID] = B.[SkuOuterID]");
                    sb.AppendLine("      ,[WebGoods_No] = B.[WebGoods_No]");
                    sb.AppendLine("      ,[WebGoods_Name] = B.[WebGoods_Name]");
                    sb.AppendLine("      ,[WebColorID] = B.[WebColorID]");
                    sb.AppendLine("      ,[WebSize] = B.[WebSize]");
                    sb.AppendLine("      ,[SkuProperties] = B.[SkuProperties]");
                    sb.AppendLine("      ,[Heavy] = B.[Heavy]");
                    sb.AppendLine("      ,[WebGoodsNum] = B.[WebGoodsNum]");
                    sb.AppendLine("      ,[WebBarcodeNum] = B.[WebBarcodeNum]");
                    sb.AppendLine("      ,[WebQuantity] = B.[WebQuantity]");
                    sb.AppendLine("      ,[GoodsStatus] = B.[GoodsStatus]");
                    sb.AppendLine("      ,[CanAutoOnSale] = B.[CanAutoOnSale]");
                    sb.AppendLine("      ,[Price] = B.[Price]");
                    sb.AppendLine("      ,[ListTime] = B.[ListTime]");
                    sb.AppendLine("      ,[IsFenxiao] = B.[IsFenxiao]");
                    sb.AppendLine("  FROM [KS2_OnlineGoodsRelate] A");
                    sb.AppendLine(" INNER JOIN [" + tmpTable + "] B");
                    sb.AppendLine("              ON A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("              AND A.WebGoodsNum = B.WebGoodsNum");
                    sb.AppendLine("              AND A.WebBarcodeNum = B.WebBarcodeNum");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    // When isAll is false, live rows whose keys are absent from the input are left
                    // in place.
                    if (isAll)
                    {
                        // A second temp name holds the snapshot of rows to prune; the SELECT INTO
                        // below creates it.
                        string tmpTableOnlineDelete = DatabaseService.NewTempTableName();

                        sb.Length = 0;
                        // Snapshots this customer's live rows that have no key in the input, but
                        // only when the customer's KS2_Customer.PlatformID is 20; other customers
                        // are never pruned here. The snapshot comes before the DELETE because the
                        // log step reads the removed values from it. This match uses the temp
                        // row's own KSCustomer_ID, unlike the DELETE and UPDATE above.
                        sb.AppendLine("SELECT A.KSCustomer_ID, A.WebGoodsNum, A.WebBarcodeNum, A.SkuOuterID, A.Barcode");
                        sb.AppendLine("INTO [" + tmpTableOnlineDelete + "]");
                        sb.AppendLine("FROM [KS2_OnlineGoodsRelate] A");
                        sb.AppendLine("INNER JOIN [KS2_Customer] B ON A.KSCustomer_ID = B.KSCustomer_ID");
                        sb.AppendLine("WHERE B.PlatformID = 20 AND A.KSCustomer_ID = @KSCustomer_ID");
                        sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM [" + tmpTable + "] CA ");
                        sb.AppendLine("     WHERE CA.KSCustomer_ID = A.KSCustomer_ID AND CA.WebGoodsNum = A.WebGoodsNum AND CA.WebBarcodeNum = A.WebBarcodeNum )");
                        using (DbCommand cmd1 = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd1.Connection = conn;
                            db.AddInParameter(cmd1, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                            cmd1.ExecuteNonQuery();
                        }

                        sb.Length = 0;
                        sb.AppendLine("DELETE A");
                        sb.AppendLine("FROM [KS2_OnlineGoodsRelate] A");
                        // Deletes exactly the snapshotted keys; no parameter is needed because the
                        // snapshot already holds only this customer's rows.
                        sb.AppendLine("INNER JOIN [" + tmpTableOnlineDelete + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WebGoodsNum = B.WebGoodsNum AND A.WebBarcodeNum = B.WebBarcodeNum");
                        using (DbCommand cmd2 = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd2.Connection = conn;
                            cmd2.ExecuteNonQuery();
                        }
                        // The deletion log is written only when IsVersion30 returns false; the
                        // rows are deleted either way. The helper clears sb, and the next step
                        // resets it again anyway.
                        if (!KS2_Commons.IsVersion30())
                        {
                            WriteDeleteGoodsRelateLogDetail(db, conn, sb, ksCustomer_ID, "货品对应关系", "下载后删除货品", tmpTableOnlineDelete);
                        }
                    }

                    //去掉重复的行
                    sb.Length = 0;
                    // Selects input rows whose key is still absent from the live table after the
                    // update and pruning, and numbers duplicates of one key 1, 2, 3 and so on. The
                    // ORDER BY column is constant inside each partition, so the query does not
                    // decide which duplicate gets RowNum 1.
                    sb.AppendLine("SELECT KSCustomer_ID,SkuOuterID,WebGoods_No,WebGoods_Name,WebColorID,WebSize,SkuProperties,Heavy,WebGoodsNum");
                    sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("       ,Price,ListTime,IsFenxiao");
                    sb.AppendLine("       ,ROW_NUMBER() OVER(PARTITION BY KSCustomer_ID,WebGoodsNum,WebBarcodeNum ORDER BY KSCustomer_ID) RowNum");
                    sb.AppendLine("  INTO [" + tmpTableRepeatTotal + "]");
                    sb.AppendLine("  FROM [" + tmpTable + "] A");
                    sb.AppendLine(" WHERE NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsRelate CA");
                    sb.AppendLine("                    WHERE A.KSCustomer_ID = CA.KSCustomer_ID");
                    sb.AppendLine("                    AND A.WebGoodsNum = CA.WebGoodsNum");
                    sb.AppendLine("                    AND A.WebBarcodeNum = CA.WebBarcodeNum)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    // Inserts one row per new key. Example: three input rows for key C1/G1/B1 that
                    // is not in the table get RowNum 1, 2 and 3, and only one of them is inserted.
                    // A key updated above is excluded by NOT EXISTS and is never inserted as well.
                    sb.AppendLine("INSERT INTO [KS2_OnlineGoodsRelate](KSCustomer_ID,SkuOuterID,WebGoods_No,WebGoods_Name,WebColorID,WebSize,SkuProperties,Heavy,WebGoodsNum ");
                    sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("                            ,Price,ListTime,IsFenxiao");
                    sb.AppendLine("                            )");
                    sb.AppendLine("SELECT KSCustomer_ID,SkuOuterID,WebGoods_No,WebGoods_Name,WebColorID,WebSize,SkuProperties,Heavy,WebGoodsNum");
                    sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("       ,Price,ListTime,IsFenxiao");
                    sb.AppendLine("  FROM [" + tmpTableRepeatTotal + "]");
                    sb.AppendLine(" WHERE RowNum = 1"); //只取第一行数据

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        db.ExecuteNonQuery(cmd);

                        // Returns true once the last statement has run; every failure throws
                        // instead, so false is never returned.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(Save)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Writes one audit header and one detail per row of tbDeleteData, reading the
        /// already-deleted values from that temp table. conn must therefore be the connection that
        /// created the table. sb is the caller's builder and is cleared and reused here. Errors are
        /// logged and swallowed, so a logging failure never aborts or undoes the caller's deletes.
        /// </summary>
        public static void WriteDeleteGoodsRelateLogDetail(Database db, DbConnection conn, StringBuilder sb, string ksCustomer_ID, string module, string action, string tbDeleteData)
        {
            try
            {
                sb.Clear();

                #region 取Log用得数据

                // One batch returns three result sets: every snapshot row, then the empty schemas
                // of LogData and LogDataDetail that the new log rows are built from.
                sb.AppendLine("SELECT * FROM [" + tbDeleteData + "] WHERE 1 = 1");
                sb.AppendLine("SELECT * FROM LogData WHERE 1 = 2");
                sb.AppendLine("SELECT * FROM LogDataDetail WHERE 1 = 2");
                DataSet ds = new DataSet();
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    ds = db.ExecuteDataSet(cmd);
                }

                #endregion

                // Tables 1 and 2 are read only when the snapshot has rows; with nothing deleted,
                // nothing is logged.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataTable dtDelete = ds.Tables[0];
                    DataTable dtLogData = ds.Tables[1];
                    DataTable dtLogDataDetail = ds.Tables[2];

                    // A blank ksCustomer_ID is filled from the first deleted row, so the header
                    // and every detail still carry a BillNo.
                    if (string.IsNullOrWhiteSpace(ksCustomer_ID))
                    {
                        ksCustomer_ID = ConvertService.ConvertToString(dtDelete.Rows[0]["KSCustomer_ID"]);
                    }
                    #region LogData
                    DataRow drLog = dtLogData.NewRow();
                    // The header is a system entry whose module and action come from the caller;
                    // its BillNo is set to the customer ID.
                    drLog["LogTypeID"] = 0;
                    drLog["UserNo"] = "System";
                    drLog["FileName"] = "Torvoza.Kingshop.Dal.OnlineGoods.dll";
                    drLog["Source"] = "MyRegent";
                    drLog["Module"] = module ;
                    drLog["Action"] = action;
                    drLog["BillNo"] = ksCustomer_ID;
                    dtLogData.Rows.Add(drLog);
                    #endregion

                    #region LogDetail
                    foreach (DataRow dr in dtDelete.Rows)
                    {
                        // Each deleted row becomes a detail with an empty NewValue and an OldValue
                        // listing four of its values, e.g.
                        // WebGoodsNum:G1,WebBarcodeNum:B1,SkuOuterID:S1,Barcode:X1.
                        string itemValue = string.Format("WebGoodsNum:{0},WebBarcodeNum:{1},SkuOuterID:{2},Barcode:{3}", dr["WebGoodsNum"], dr["WebBarcodeNum"], dr["SkuOuterID"], dr["Barcode"]);
                        DataRow drLogDetail = dtLogDataDetail.NewRow();
                        drLogDetail["TableName"] = "KS2_OnlineGoodsRelate";
                        drLogDetail["BillNo"] = ksCustomer_ID;
                        drLogDetail["ItemName"] = "KS2_OnlineGoodsRelate";
                        drLogDetail["OldValue"] = itemValue;
                        drLogDetail["NewValue"] = string.Empty;
                        dtLogDataDetail.Rows.Add(drLogDetail);
                    }
                    // This method only fills in-memory rows; the header row and the detail table
                    // are passed together to Log.WriteLogDetail.
                    Log.WriteLogDetail(drLog, dtLogDataDetail);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // There is no rethrow, so the caller carries on as if logging had succeeded.
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(WriteDeleteGoodsRelateLogDetail)", ex, sb.ToString());
            }
        }

        /// <summary>
        /// 拼多多线上货品明细保存
        /// </summary>
        /// <param name="dtOnlineGoodsRelate">拼多多线上货品明细数据</param>
        /// <returns></returns>
        public bool SavePDDOnlineGoodsRelate(string ksCustomer_ID, DataTable dtOnlineGoodsRelate)
        {
            // Runs the same update-then-insert-new-keys sequence as Save, with twenty extra
            // columns and without the 'delete' handling or pruning. Input rows with GoodsStatus
            // 'delete' are written like any other row, and live rows missing from the input stay.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // As in Save, the temp table lives on conn and every statement below must use
                    // that connection.
                    string tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoodsRelate);
                    string tmpTableRepeatTotal = DatabaseService.NewTempTableName();

                    //修改
                    sb.Length = 0;
                    sb.AppendLine("UPDATE [KS2_OnlineGoodsRelate]");
                    sb.AppendLine("   SET [SkuOuterID] = B.[SkuOuterID]");
                    sb.AppendLine("      ,[WebGoods_No] = B.[WebGoods_No]");
                    sb.AppendLine("      ,[WebGoods_Name] = B.[WebGoods_Name]");
                    sb.AppendLine("      ,[WebColorID] = B.[WebColorID]");
                    sb.AppendLine("      ,[WebSize] = B.[WebSize]");
                    sb.AppendLine("      ,[SkuProperties] = B.[SkuProperties]");
                    sb.AppendLine("      ,[Heavy] = B.[Heavy]");
                    sb.AppendLine("      ,[WebGoodsNum] = B.[WebGoodsNum]");
                    sb.AppendLine("      ,[WebBarcodeNum] = B.[WebBarcodeNum]");
                    sb.AppendLine("      ,[WebQuantity] = B.[WebQuantity]");
                    sb.AppendLine("      ,[GoodsStatus] = B.[GoodsStatus]");
                    sb.AppendLine("      ,[CanAutoOnSale] = B.[CanAutoOnSale]");
                    sb.AppendLine("      ,[Price] = B.[Price]");
                    sb.AppendLine("      ,[ListTime] = B.[ListTime]");
                    sb.AppendLine("      ,[IsFenxiao] = B.[IsFenxiao]");

                    // The twenty extra columns are copied too, so the input table must contain
                    // them; GetPDDOnlineGoodsRelateEmpty returns a table that has every column.
                    sb.AppendLine("      ,[carousel_gallery_list] = B.[carousel_gallery_list]");
                    sb.AppendLine("      ,[cat_id] = B.[cat_id]");
                    sb.AppendLine("      ,[cost_template_id] = B.[cost_template_id]");
                    sb.AppendLine("      ,[country_id] = B.[country_id]");
                    sb.AppendLine("      ,[detail_gallery_list] = B.[detail_gallery_list]");
                    sb.AppendLine("      ,[goods_desc] = B.[goods_desc]");
                    sb.AppendLine("      ,[goods_type] = B.[goods_type]");
                    sb.AppendLine("      ,[is_folt] = B.[is_folt]");
                    sb.AppendLine("      ,[is_pre_sale] = B.[is_pre_sale]");
                    sb.AppendLine("      ,[is_refundable] = B.[is_refundable]");
                    sb.AppendLine("      ,[market_price] = B.[market_price]");
                    sb.AppendLine("      ,[second_hand] = B.[second_hand]");
                    sb.AppendLine("      ,[shipment_limit_second] = B.[shipment_limit_second]");
                    sb.AppendLine("      ,[limit_quantity] = B.[limit_quantity]");
                    sb.AppendLine("      ,[multi_price] = B.[multi_price]");
                    sb.AppendLine("      ,[spec_id_list] = B.[spec_id_list]");
                    sb.AppendLine("      ,[thumb_url] = B.[thumb_url]");
                    sb.AppendLine("      ,[weight] = B.[weight]");
                    sb.AppendLine("      ,[WebStatus] = B.[WebStatus]");
                    sb.AppendLine("      ,[WebEditStatus] = B.[WebEditStatus]");
                    sb.AppendLine("  FROM [KS2_OnlineGoodsRelate] A");
                    sb.AppendLine(" INNER JOIN [" + tmpTable + "] B");
                    // Live rows are matched on the ksCustomer_ID argument, while the dedupe step
                    // below matches on each temp row's own KSCustomer_ID.
                    sb.AppendLine("              ON A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("              AND A.WebGoodsNum = B.WebGoodsNum");
                    sb.AppendLine("              AND A.WebBarcodeNum = B.WebBarcodeNum");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    //去掉重复的行
                    sb.Length = 0;
                    sb.AppendLine("SELECT KSCustomer_ID,SkuOuterID,WebGoods_No,WebGoods_Name,WebColorID,WebSize,SkuProperties,Heavy,WebGoodsNum");
                    sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("       ,Price,ListTime,IsFenxiao,carousel_gallery_list,cat_id,cost_template_id,country_id,detail_gallery_list,goods_desc");
                    sb.AppendLine("       ,goods_type,is_folt,is_pre_sale,is_refundable,market_price,second_hand,shipment_limit_second,limit_quantity,multi_price,spec_id_list,thumb_url,weight");
                    // RowNum sits among the data columns of the SELECT INTO, but the INSERT below
                    // names its columns explicitly, so its position does not matter.
                    sb.AppendLine("       ,ROW_NUMBER() OVER(PARTITION BY KSCustomer_ID,WebGoodsNum,WebBarcodeNum ORDER BY KSCustomer_ID) RowNum");
                    sb.AppendLine("       ,WebStatus,WebEditStatus");
                    sb.AppendLine("  INTO [" + tmpTableRepeatTotal + "]");
                    sb.AppendLine("  FROM [" + tmpTable + "] A");
                    sb.AppendLine(" WHERE NOT EXISTS(SELECT 1 FROM KS2_OnlineGoodsRelate CA");
                    sb.AppendLine("                    WHERE A.KSCustomer_ID = CA.KSCustomer_ID");
                    sb.AppendLine("                    AND A.WebGoodsNum = CA.WebGoodsNum");
                    sb.AppendLine("                    AND A.WebBarcodeNum = CA.WebBarcodeNum)");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO [KS2_OnlineGoodsRelate](KSCustomer_ID,SkuOuterID,WebGoods_No,WebGoods_Name,WebColorID,WebSize,SkuProperties,Heavy,WebGoodsNum ");
                    sb.AppendLine("                            ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("                            ,Price,ListTime,IsFenxiao,carousel_gallery_list,cat_id,cost_template_id,country_id,detail_gallery_list,goods_desc");
                    sb.AppendLine("                            ,goods_type,is_folt,is_pre_sale,is_refundable,market_price,second_hand,shipment_limit_second,limit_quantity,multi_price,spec_id_list,thumb_url,weight");
                    sb.AppendLine("       ,WebStatus,WebEditStatus");
                    sb.AppendLine("         )");
                    sb.AppendLine("SELECT KSCustomer_ID,SkuOuterID,WebGoods_No,WebGoods_Name,WebColorID,WebSize,SkuProperties,Heavy,WebGoodsNum");
                    sb.AppendLine("       ,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale");
                    sb.AppendLine("       ,Price,ListTime,IsFenxiao,carousel_gallery_list,cat_id,cost_template_id,country_id,detail_gallery_list,goods_desc");
                    sb.AppendLine("       ,goods_type,is_folt,is_pre_sale,is_refundable,market_price,second_hand,shipment_limit_second,limit_quantity,multi_price,spec_id_list,thumb_url,weight");
                    sb.AppendLine("       ,WebStatus,WebEditStatus");
                    sb.AppendLine("  FROM [" + tmpTableRepeatTotal + "]");
                    // Only the row numbered 1 for each new key is inserted; which duplicate that
                    // is, the query leaves open.
                    sb.AppendLine(" WHERE RowNum = 1"); //只取第一行数据

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        db.ExecuteNonQuery(cmd);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(Save)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 线上货品对应关系信息查询
        /// </summary>
        /// <param name="dsFindCondition">查询条件数据集</param>
        /// <returns></returns>
        public ResultDataSet Find(DataSet dsFindCondition)
        {
            // Returns relations together with their local goods, colour, suite and shop data.
            // FindHelper turns the listed condition IDs into SQL text and parameters. A SuitID row
            // and a Goods table in dsFindCondition are handled separately, and their presence
            // decides the extra filters.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            
            try
            {
                FindHelper findHelper = new FindHelper(dsFindCondition);
                findHelper.AddCondition("KSCustomer_ID", "A.KSCustomer_ID", DbType.AnsiString);
                findHelper.AddCondition("Barcode", "A.Barcode", DbType.AnsiString);
                findHelper.AddCondition("WebGoods_Name", "A.WebGoods_Name", DbType.AnsiString);
                findHelper.AddCondition("GoodsStatus", "A.GoodsStatus", DbType.AnsiString);

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string suitIDCondition = "";
                    // Tables[0] must exist and have an ID column; a row whose ID is 'SuitID'
                    // carries a comma-separated list of suite IDs in Data.
                    DataRow[] drSuit = dsFindCondition.Tables[0].Select("ID='SuitID'");
                    if (drSuit.Length > 0)
                    {
                        suitIDCondition = drSuit[0]["Data"].ToString();

                        if (!string.IsNullOrEmpty(suitIDCondition))
                        {
                            // Each item is quoted, with embedded quotes doubled, to form an IN
                            // list. Example: Data S1,O'K becomes ('S1','O''K'). Items are not
                            // trimmed, and an empty item between two commas becomes ''.
                            var arr = suitIDCondition.Split(new char[] { ',' });
                            suitIDCondition = "";
                            foreach (string str in arr)
                            {
                                string safeStr = str.Replace("'", "''");
                                if(string.IsNullOrEmpty(suitIDCondition)) {
                                    suitIDCondition += "'" + safeStr + "'";
                                } else {
                                    suitIDCondition += ",'" + safeStr + "'";
                                }
                            }
                            suitIDCondition = "(" + suitIDCondition + ")";
                        }
                    }

                    string tmpGoodsTable = string.Empty;

                    // A non-empty Goods table is copied to a temp table and given a clustered
                    // index on Goods_No for the EXISTS lookups below; an absent or empty one adds
                    // no goods filter.
                    if (dsFindCondition.Tables.Contains("Goods") && dsFindCondition.Tables["Goods"].Rows.Count > 0)
                    {
                        tmpGoodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables["Goods"]);
                        Tool.CreateClusteredIndex(db, conn, sb, tmpGoodsTable, "Goods_No");
                    }

                    sb.Length = 0;
                    // Selected is a constant false bit on every row. Goods_Name falls back to the
                    // suite name when no goods row joins, and GoodsStatus maps 'instock' and
                    // 'onsale' to fixed labels and anything else to an empty string.
                    sb.AppendLine("SELECT CAST(0 AS BIT) Selected, A.KSCustomer_ID,D.SellerNo,A.WebGoods_Name,A.WebColorID,A.WebSize,A.WebGoodsNum,A.WebBarcodeNum");
                    sb.AppendLine(",A.SkuOuterID,A.Barcode,A.RelateType,G.Goods_No,ISNULL(G.Goods_Name,E.SuiteName) Goods_Name,B.ColorID,C.Color,B.Long,B.Size");
                    sb.AppendLine(",CASE WHEN ISNULL(A.GoodsStatus,'') = 'instock' THEN '库存' WHEN ISNULL(A.GoodsStatus,'') = 'onsale' THEN '出售' ELSE '' END GoodsStatus");
                    sb.AppendLine(",A.WebGoods_No");
                    sb.AppendLine(" FROM KS2_OnlineGoodsRelate A");
                    // The BarCode join and the KS2_Suite join are each gated on RelateType, so a
                    // relation picks up goods data or suite data according to its type, never
                    // both.
                    sb.AppendLine(" LEFT JOIN BarCode B ON A.BarCode=B.BarCode AND A.RelateType = '货品'");
                    sb.AppendLine(" LEFT JOIN KS2_Suite E ON A.Barcode = E.SuiteID AND A.RelateType = '套餐'");
                    sb.AppendLine(" LEFT JOIN Goods G ON B.Goods_No=G.Goods_No");
                    sb.AppendLine(" LEFT JOIN vGoodsColor C ON B.Goods_No = C.Goods_No AND B.ColorID = C.ColorID");
                    sb.AppendLine(" LEFT JOIN KS2_Customer D ON A.KSCustomer_ID = D.KSCustomer_ID");
                    // ISNULL keeps relations whose customer has no KS2_Customer row or a null
                    // Status; only Status 1 is excluded. The FindHelper conditions are appended
                    // after this fixed predicate.
                    sb.AppendLine(" WHERE 2=2 AND ISNULL(D.Status,0) <> 1 " + findHelper.GetConditionSQL());
                    // With a goods table, rows must reference a listed Goods_No; when a suite list
                    // exists too, a row whose suite is in that list also qualifies.
                    if (!string.IsNullOrEmpty(tmpGoodsTable))
                    {
                        if (string.IsNullOrEmpty(suitIDCondition))
                        {
                            sb.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tmpGoodsTable + "] WHERE Goods_No = b.Goods_No)");
                        }
                        else
                        {
                            sb.AppendLine(" AND (EXISTS (SELECT 1 FROM [" + tmpGoodsTable + "] WHERE Goods_No = b.Goods_No) OR " +
                                " E.SuiteID IN " + suitIDCondition + ")");
                        }
                    }

                    // The negated test is false only when there is a goods table and no suite
                    // list, and that case adds the RelateType '货品' restriction. With a suite list
                    // and no goods table the inner test adds the suite filter. With both, or with
                    // neither, nothing more is added.
                    if (!(string.IsNullOrEmpty(suitIDCondition) && !string.IsNullOrEmpty(tmpGoodsTable)))
                    {
                        if (!string.IsNullOrEmpty(suitIDCondition) && string.IsNullOrEmpty(tmpGoodsTable))
                        {
                            sb.AppendLine(" AND E.SuiteID IN " + suitIDCondition);
                        }
                    }
                    else
                    {
                        sb.AppendLine(" AND A.RelateType = '货品'");
                    }


                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        // The parameters come from FindHelper and match the placeholders
                        // GetConditionSQL wrote into the WHERE clause.
                        foreach (FindParameter param in findHelper.Parameters)
                        {
                            db.AddInParameter(cmd, param.Name, param.DbType, param.Value);
                        }

                        DataSet dsResult = db.ExecuteDataSet(cmd);
                        // The whole DataSet goes into ResultDataSet.Result, and its first table
                        // holds the rows.
                        result.Result = dsResult;

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(Find)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存货品对照
        /// </summary>
        /// <param name="dsOnlineGoodsRelate">数据集</param>
        /// <param name="userNo">操作员编号</param>
        /// <returns>信息载体(布尔)</returns>
        public Result SaveRelate(DataSet dsOnlineGoodsRelate, string userNo)
        {
            // Sets BarCode, RelateType and WebGoods_No on live rows whose key matches an input
            // row, using each input row's own KSCustomer_ID. Input rows with no live match are
            // ignored, and nothing is inserted.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            Result result = new Result();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsOnlineGoodsRelate.Tables[0]);

                    sb.Length = 0;
                    sb.AppendLine("UPDATE [KS2_OnlineGoodsRelate]");
                    sb.AppendLine("   SET [BarCode] = B.[BarCode]");
                    sb.AppendLine("      ,[RelateType] = B.[RelateType]");
                    sb.AppendLine("      ,[WebGoods_No] = B.[WebGoods_No]");
                    sb.AppendLine("  FROM [KS2_OnlineGoodsRelate] A");
                    sb.AppendLine(" INNER JOIN [" + tmpTable + "] B");
                    sb.AppendLine("              ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("              AND A.WebGoodsNum = B.WebGoodsNum");
                    sb.AppendLine("              AND A.WebBarcodeNum = B.WebBarcodeNum");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        cmd.ExecuteNonQuery();
                    }
                    
                    // Returns a new Result with nothing set on it; errors reach the caller only as
                    // exceptions.
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(SaveRelate)", ex, sb.ToString());
                throw ex;
            }
        }

        // 根据WebBarcodeNum(目标商品SID)获取组合的所有BarCode
        public DataTable GetAllBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarCodeNum)
        {
            // Forwards platformID 0, and through the next overload an empty webGoodsNum.
            return GetAllBarcodeByWebBarcodeNum(ksCustomer_ID, webBarCodeNum, 0);
        }

        // 根据WebBarcodeNum(目标商品SID)获取组合的所有BarCode
        public DataTable GetAllBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarCodeNum, int platformID)
        {
            // Forwards an empty webGoodsNum, which only the OS_DEWU branch of the query uses.
            return GetAllBarcodeByWebBarcodeNum(ksCustomer_ID, webBarCodeNum, string.Empty, platformID);
        }

        // 根据WebBarcodeNum(目标商品SID)及WebGoodsNum获取组合的所有BarCode
        public DataTable GetAllBarcodeByWebBarcodeNum(string ksCustomer_ID, string webBarCodeNum, string webGoodsNum, int platformID)
        {
            // Returns the barcodes an online SKU stands for. A '货品' relation yields its own
            // Barcode with Quantity 1, the relation's Price and an empty SuiteID. A '套餐' relation
            // expands into each KS2_SuiteGoods row of its suite, with that row's Quantity and its
            // Amount as Price. RelateBarcode always keeps the relation's own barcode.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.KSCustomer_ID,A.Barcode, A.WebGoodsNum,A.WebBarcodeNum,A.Price,CAST(1 AS INT) AS Quantity, A.Barcode RelateBarcode, CAST('' AS VARCHAR(100)) SuiteID");
                    sb.AppendLine(" FROM KS2_OnlineGoodsRelate A ");
                    sb.AppendLine("WHERE A.RelateType = '货品' AND A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("     AND A.WebBarcodeNum = @WebBarcodeNum");
                    sb.AppendLine("UNION ALL");
                    // Example: a '套餐' relation with Barcode T1, whose suite holds X (Quantity 2,
                    // Amount 10) and Y (Quantity 1, Amount 5), returns rows for X and Y, both with
                    // RelateBarcode T1 and SuiteID T1.
                    sb.AppendLine("SELECT A.KSCustomer_ID,C.Barcode, A.WebGoodsNum,A.WebBarcodeNum,C.Amount AS Price,C.Quantity, A.Barcode RelateBarcode, B.SuiteID");
                    sb.AppendLine(" FROM KS2_OnlineGoodsRelate A ");
                    // SuiteID is trimmed for this comparison, so suite IDs stored with surrounding
                    // spaces still match the relation barcode; the join to KS2_SuiteGoods compares
                    // the untrimmed ID.
                    sb.AppendLine(" INNER JOIN KS2_Suite B ON A.Barcode = LTRIM(RTRIM(B.SuiteID))");
                    sb.AppendLine(" INNER JOIN KS2_SuiteGoods C ON B.SuiteID = C.SuiteID");
                    sb.AppendLine("WHERE A.RelateType = '套餐' AND A.KSCustomer_ID = @KSCustomer_ID");
                    // The platform changes only the suite branch; the direct goods branch always
                    // matches on WebBarcodeNum. For OS_AZEN the webBarCodeNum argument is compared
                    // with the relation's Barcode, which is the suite ID. For OS_DEWU both
                    // WebBarcodeNum and WebGoodsNum must match.
                    if (platformID == (int)KSEnumPlatform.OS_AZEN) {
                        sb.AppendLine("     AND A.Barcode = @WebBarcodeNum");
                    } else if (platformID == (int)KSEnumPlatform.OS_DEWU) {
                        sb.AppendLine("     AND A.WebBarcodeNum = @WebBarcodeNum AND A.WebGoodsNum = @WebGoodsNum");
                    } else {
                        sb.AppendLine("     AND A.WebBarcodeNum = @WebBarcodeNum");
                    }
                    
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        // All three parameters are always added, including @WebGoodsNum when the
                        // chosen branch does not reference it.
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(cmd, "WebBarCodeNum", DbType.AnsiString, webBarCodeNum);
                        db.AddInParameter(cmd, "WebGoodsNum", DbType.AnsiString, webGoodsNum);

                        DataSet ds = db.ExecuteDataSet(cmd);

                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods.GetAllBarcodeByWebBarcodeNum()", ex, sb.ToString());
                throw ex;
            }
        }

        //2018-05-14 根据传入的WebGoodsNum WebBarcodeNum取得商品关系表信息
        public DataTable GetOnlineGoodsRelateByWebGoodsNumWebBarcodeNum(DataTable dt)
        {
            // Joins the caller's rows to live relations on the three key columns and returns each
            // full live row plus the input's BarCode as BarCodeLoad, so stored and incoming
            // barcodes sit side by side. dt must have KSCustomer_ID, WebGoodsNum, WebBarcodeNum
            // and BarCode columns. Input rows without a live match are dropped, and duplicate
            // input keys produce duplicate output rows.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The temp table is created on conn, so the SELECT below must run on the same
                    // connection.
                    string tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.*,B.BarCode AS BarCodeLoad FROM KS2_OnlineGoodsRelate A");
                    sb.AppendLine("INNER JOIN [" + tmpTable + "] B ON A.KSCustomer_ID=B.KSCustomer_ID AND A.WebGoodsNum=B.WebGoodsNum AND A.WebBarcodeNum=B.WebBarcodeNum");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoodsRelate(GetOnlineGoodsRelateByWebGoodsNumWebBarcodeNume)", ex, sb.ToString());
                throw ex;
            }
        }
    }
}
