/*
 * Reads, saves and pre-checks the per-warehouse synchronisation flag that links online channel
 * goods in KS2_MultiPointOnlineGoods to local barcodes. FindOnlineWarehouseGoodsConfig lists
 * mapped online items with their flag, which reads as 0 where KS2_OnlineWarehouseGoodsConfig has
 * no row. UpdateOnlineWarehouseGoodsConfig upserts those flags.
 * CheckImportOnlineWarehouseGoodsConfig splits an imported sheet into rejected and accepted rows.
 * Each method opens its own connection, copies caller DataTables into temporary tables through it,
 * keeps no state between calls, and reports failure through Code -500 and a message instead of
 * throwing.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Text;
using Torvoza.Core;
using System.Data.SqlClient;
using Torvoza.Eip.DAL.Controls;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.Dal
{
    public class KS2_OnlineWarehouseGoodsConfig
	{
        /// <summary>
        /// 查询电商平台仓库商品对应关系
        /// </summary>
        /// <param name="dsFindCondition">传入条件dataset，传入多表放在dataset</param>
        /// <returns></returns>
        public ResultDataSet FindOnlineWarehouseGoodsConfig(DataSet dsFindCondition)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSQL = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            // Code 0 means success; only the catch block changes it, to -500.
            result.Code = 0;
            try
            {
                // FindHelper reads the caller's condition values from dsFindCondition; each
                // AddCondition pairs a condition key with the SQL expression, parameter type and
                // operator used for it, and the text from GetConditionSQL is appended after WHERE
                // 1 = 1 while its Parameters are bound further down.
                FindHelper findHelper = new FindHelper(dsFindCondition);
                findHelper.AddCondition("KSCustomer_ID", "A.KSCustomer_ID", DbType.AnsiString, "=");
                findHelper.AddCondition("WebGoodsNum", "A.WebGoodsNum", DbType.AnsiString, "=");
                findHelper.AddCondition("Barcode", "A.Barcode", DbType.AnsiString, "=");
                findHelper.AddCondition("WebGoods_Name", "A.WebGoods_Name", DbType.AnsiString, "like");
                // The ISNULL wrapper makes a filter value of 0 also match items with no config
                // row, because the LEFT JOIN returns a null flag for them.
                findHelper.AddCondition("isSynchronism", "ISNULL(C.isSynchronism,0)", DbType.AnsiString, "=");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Builds a temporary goods list from the goods-related tables in
                    // dsFindCondition; an empty or null name means no goods filter, as checked
                    // further down.
                    string tempGoodsTableName = Goods.GetGoodsTable(db, conn, dsFindCondition, false);

                    sbSQL.Length = 0;
                    // Selected is a constant false column added to every row.
                    sbSQL.AppendLine("SELECT  CAST(0 AS BIT) as Selected,A.KSCustomer_ID ,A.WebBarcodeNum, A.OnlineArea_ID ,R.WarehouseNo , R.WarehouseName ,");
                    sbSQL.AppendLine(" A.WebGoodsNum,A.WebGoods_Name,G.Goods_no ,G.Goods_name ,B.ColorID,GC.Color,B.Long,B.Size,B.BarCode,ISNULL(C.IsSynchronism,0) IsSynchronism");
                    sbSQL.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    sbSQL.AppendLine("INNER JOIN BarCode B ON A.Barcode=B.BarCode");
                    sbSQL.AppendLine("INNER JOIN Goods G ON B.Goods_no=G.Goods_no");
                    // OnlineArea_ID is matched to WarehouseNo within the same customer, so an
                    // online area is only listed when the channel has that warehouse.
                    sbSQL.AppendLine("INNER JOIN KS2_RetailChainWarehouse R on A.OnlineArea_ID=R.WarehouseNo AND  A.KSCustomer_ID = R.KSCustomer_ID");
                    sbSQL.AppendLine("INNER JOIN KS2_Customer ksc ON A.KSCustomer_ID=ksc.KSCustomer_ID");
                    // The LEFT JOIN keeps mapped items whose flag was never saved; the config key
                    // is customer, web goods number, web barcode and warehouse, where WarehouseID
                    // holds the OnlineArea_ID value.
                    sbSQL.AppendLine("LEFT JOIN KS2_OnlineWarehouseGoodsConfig C ON A.KSCustomer_ID = C.KSCustomer_ID AND A.WebGoodsNum = C.WebGoodsNum AND A.WebBarcodeNum = C.WebBarcodeNum AND A.OnlineArea_ID = C.WarehouseID");
                    sbSQL.AppendLine("LEFT JOIN vGoodsColor GC on G.Goods_no = GC.Goods_No AND B.ColorID = GC.ColorID");
                    // WHERE 1 = 1 lets every later condition start with AND; channels with Status
                    // 1 are excluded, and a null Status counts as 0.
                    sbSQL.AppendLine("WHERE 1 = 1 AND  ISNULL(ksc.Status,0)<> 1 ");
                    sbSQL.AppendLine(findHelper.GetConditionSQL());

                    if (!string.IsNullOrEmpty(tempGoodsTableName))
                    {
                        sbSQL.AppendLine("  AND EXISTS( SELECT 1 FROM [" + tempGoodsTableName + "] WHERE G.Goods_No = Goods_No ) ");
                    }    

                    if (dsFindCondition.Tables.Contains("KS2_RetailChainWarehouse"))
                    {
                        // This filter matches on WarehouseID while the join above uses
                        // WarehouseNo, so the caller's table must carry a WarehouseID column.
                        string storeWarehouse = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables["KS2_RetailChainWarehouse"]);
                        sbSQL.AppendLine("  AND EXISTS( SELECT 1 FROM [" + storeWarehouse + "] WHERE R.WarehouseID = WarehouseID ) ");
                    }

                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        // The command runs on conn, the connection the temporary tables were
                        // created through.
                        dbCommand.Connection = conn;
                        foreach (FindParameter param in findHelper.Parameters)
                        {
                            db.AddInParameter(dbCommand, param.Name, param.DbType, param.Value);
                        }

                        DataSet resultDs = db.ExecuteDataSet(dbCommand);
                        // The single result table gets a fixed name so callers can look it up by
                        // name; returning here still disposes the command and connection.
                        resultDs.Tables[0].TableName = "OnlineWarehouseGoodsConfig";
                        result.Result = resultDs;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the SQL built so far with the exception; the method then returns Code -500
                // with Result left unset.
                Log.Instance.SaveLog("KS2_OnlineWarehouseGoodsConfig.FindOnlineWarehouseGoodsConfig", ex, sbSQL.ToString());
                result.Code = -500;
                result.Message = "未处理异常," + ex.Message + ",详细，描述看日志";
            }
            return result;
        }

        /// <summary>
        /// 更新电商平台仓库商品对应关系
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ResultObject UpdateOnlineWarehouseGoodsConfig(DataTable data)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSQL = new StringBuilder();
            ResultObject result = new ResultObject();
            result.Code = 0;
            // Declared outside try so the catch can roll back; it stays null when opening or
            // uploading fails, and then nothing is rolled back.
            DbTransaction dbTransaction = null;
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();
                    // The upload happens before the transaction begins, so Rollback does not undo
                    // it. data needs KSCustomer_ID, WebBarcodeNum, OnlineArea_ID, WebGoodsNum and
                    // IsSynchronism columns, as the batch reads them.
                    string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data);

                    dbTransaction = conn.BeginTransaction();
                    // One batch: first overwrite the flag on config rows matching all four keys,
                    // then insert the input rows with no match. Because the update runs first, it
                    // never touches the rows the insert adds. Example: 3 input rows, 2 already
                    // configured, give 2 updates and 1 insert.
                    sbSQL.AppendLine("Update A Set A.IsSynchronism=B.IsSynchronism ");
                    sbSQL.AppendLine("from KS2_OnlineWarehouseGoodsConfig A");
                    sbSQL.AppendLine("inner join " + tableName + " B");
                    sbSQL.AppendLine("On A.KSCustomer_ID=B.KSCustomer_ID AND A.WebBarcodeNum=B.WebBarcodeNum AND A.WarehouseID=B.OnlineArea_ID AND A.WebGoodsNum=B.WebGoodsNum");
                    sbSQL.AppendLine("INSERT KS2_OnlineWarehouseGoodsConfig(KSCustomer_ID,WebBarcodeNum,WarehouseID,WebGoodsNum,IsSynchronism)");
                    sbSQL.AppendLine("Select  A.KSCustomer_ID,A.WebBarcodeNum,A.OnlineArea_ID AS WarehouseID ,A.WebGoodsNum ,A.IsSynchronism");
                    sbSQL.AppendLine("FROM " + tableName + " A Left Join KS2_OnlineWarehouseGoodsConfig B");
                    sbSQL.AppendLine("On A.KSCustomer_ID=B.KSCustomer_ID AND A.WebBarcodeNum=B.WebBarcodeNum AND B.WarehouseID=A.OnlineArea_ID AND A.WebGoodsNum=B.WebGoodsNum");
                    // The anti-join keeps only input rows for which no config row exists with the
                    // same four keys.
                    sbSQL.AppendLine("WHERE B.KSCustomer_ID is null and B.WebBarcodeNum is null and B.WarehouseID is null and B.WebGoodsNum is null");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = dbTransaction;
                        // Result receives the row count ExecuteNonQuery reports for the whole
                        // batch.
                        result.Result = dbCommand.ExecuteNonQuery();
                    }

                    // Commit happens only after the batch succeeds; any exception skips it and
                    // reaches the rollback.
                    dbTransaction.Commit();
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("KS2_OnlineWarehouseGoodsConfig.UpdateOnlineWarehouseGoodsConfig", ex, sbSQL.ToString());
                    result.Code = -500;
                    result.Message = "未处理异常," + ex.Message + ",详细描述看日志";
                    if (dbTransaction != null)
                        dbTransaction.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 导入门店商品配置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ResultDataSet CheckImportOnlineWarehouseGoodsConfig(DataTable data)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSQL = new StringBuilder();
            ResultDataSet result = new ResultDataSet();
            result.Code = 0;
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();
                    // Import columns have Chinese names; the joins pair them with KSCustomer_ID,
                    // WebBarcodeNum, OnlineArea_ID and WebGoodsNum, in that order.
                    string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data);
                    string errorTableName = DatabaseService.NewTempTableName();
                    // First result set: rejected rows, each import row plus an error-message
                    // column. One branch catches rows with no matching online goods mapping, the
                    // other catches rows whose channel has Status 1; a row cannot hit both, since
                    // the second branch requires a match.
                    sbSQL.AppendLine("SELECT A.*,'没有对应的线上仓库信息' as [错误信息]  FROM " + tableName + " A ");
                    sbSQL.AppendLine("LEFT JOIN KS2_MultiPointOnlineGoods B ON A.电商渠道编号=B.KSCustomer_ID AND A.线上条形码=B.WebBarcodeNum AND A.仓库ID=B.OnlineArea_ID AND A.线上商品编号=B.WebGoodsNum ");
                    sbSQL.AppendLine("where B.KSCustomer_ID IS NULL");

                    sbSQL.AppendLine(" UNION ALL ");

                    sbSQL.AppendLine("SELECT A.*,'对应的电商渠道已经停用了' as [错误信息]  FROM " + tableName + " A ");
                    sbSQL.AppendLine("INNER JOIN KS2_MultiPointOnlineGoods B ON A.电商渠道编号=B.KSCustomer_ID AND A.线上条形码=B.WebBarcodeNum AND A.仓库ID=B.OnlineArea_ID AND A.线上商品编号=B.WebGoodsNum ");
                    sbSQL.AppendLine("INNER JOIN KS2_Customer C ON B.KSCustomer_ID=C.KSCustomer_ID ");
                    sbSQL.AppendLine("WHERE ISNULL(C.Status, 0) = 1");

                    // The second statement in the same batch returns accepted rows, mapped and
                    // with an active channel, with the sync text turned into a bit: '1' becomes
                    // true, and any other value, including null, becomes false.
                    sbSQL.AppendLine("SELECT A.电商渠道编号,A.线上条形码,A.仓库ID,A.线上商品编号,CASE A.是否同步 WHEN '1' THEN CAST(1 AS BIT) ELSE  CAST(0 AS BIT) END AS [是否同步]   FROM " + tableName + " A ");
                    sbSQL.AppendLine("INNER JOIN KS2_MultiPointOnlineGoods B ON A.电商渠道编号=B.KSCustomer_ID AND A.线上条形码=B.WebBarcodeNum AND A.仓库ID=B.OnlineArea_ID AND A.线上商品编号=B.WebGoodsNum ");
                    sbSQL.AppendLine("INNER JOIN KS2_Customer C ON B.KSCustomer_ID=C.KSCustomer_ID ");
                    sbSQL.AppendLine("WHERE ISNULL(C.Status, 0) <> 1");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // The batch yields two result sets, so Tables[0] is the rejected list and
                        // Tables[1] the accepted list.
                        result.Result = db.ExecuteDataSet(dbCommand);
                        result.Result.Tables[0].TableName = "NotAdoptData";
                        result.Result.Tables[1].TableName = "AdoptData";
                    }


                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("KS2_OnlineWarehouseGoodsConfig.UpdateOnlineWarehouseGoodsConfig", ex, sbSQL.ToString());
                    result.Code = -500;
                    result.Message = "未处理异常," + ex.Message + ",详细描述看日志";
                }
            }
            return result;
        }




    }
}
