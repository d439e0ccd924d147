/*
 * Maintains the per-warehouse synchronisation flag for a setup where online goods are the local
 * barcodes themselves, with Goods_no used as the web goods number and the barcode as the web
 * barcode. Find builds a grid of every barcode whose goods are not shut out against every
 * warehouse of one channel, then attaches the saved flag. Update writes the chosen flags and
 * rebuilds the KS2_MultiPointOnlineGoods rows so that only barcodes flagged '1' stay mapped.
 * CheckImport validates an imported sheet by channel, warehouse number and barcode before those
 * flags are saved. Each method works on its own connection, with temporary tables created on it,
 * and signals failure through Code -500 instead of throwing.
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
    /// <summary>
    /// 优赞融合版-线上仓库商品匹配
    /// </summary>
    public class KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin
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
            ResultDataSet result = new ResultDataSet { Code = 0 };

            try
            {
                FindHelper findHelper = new FindHelper(dsFindCondition);
                findHelper.AddCondition("KSCustomer_ID", "KSC.KSCustomer_ID", DbType.AnsiString, "=");
                findHelper.AddCondition("Barcode", "A.Barcode", DbType.AnsiString, "=");
                // A filter value of 0 also matches barcodes with no saved config row, since the
                // LEFT JOIN leaves their flag null.
                findHelper.AddCondition("isSynchronism", "ISNULL(C.isSynchronism,0)", DbType.AnsiString, "=");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Both temporary filter tables are created before the SQL text so their names
                    // can be written into it; an empty name turns that filter off.
                    string tempGoodsTableName = Goods.GetGoodsTable(db, conn, dsFindCondition, false);

                    string tempWarehouseTableName = string.Empty;
                    if (dsFindCondition.Tables.Contains("KS2_RetailChainWarehouse"))
                    {
                        tempWarehouseTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables["KS2_RetailChainWarehouse"]);
                    }

                    // The channel ID is read separately because it drives the join below, not just
                    // a filter; ?? string.Empty keeps the bound parameter non-null when no such
                    // condition is given.
                    string customerID = findHelper.GetDataByID("KSCustomer_ID") ?? string.Empty;

                    sbSQL.Length = 0; 
                    // Rows start from BarCode, not from an online goods table, so a barcode
                    // appears even if it was never mapped.
                    sbSQL.AppendLine("SELECT CAST(0 AS BIT) AS Selected, KSC.KSCustomer_ID, R.WarehouseID, R.WarehouseNo, R.WarehouseName");
                    sbSQL.AppendLine("       , G.Goods_no, G.Goods_name, A.ColorID, GC.Color, A.Long, A.Size, A.BarCode, ISNULL(C.IsSynchronism, 0) IsSynchronism");
                    sbSQL.AppendLine("FROM BarCode A");
                    sbSQL.AppendLine("INNER JOIN Goods G ON A.Goods_no = G.Goods_no");
                    // Joining the channel on a parameter rather than a column pairs each barcode
                    // with every warehouse of that one channel. Example: 3 barcodes and 2
                    // warehouses give 6 rows before the WHERE filters.
                    sbSQL.AppendLine("INNER JOIN KS2_Customer KSC ON KSC.KSCustomer_ID = @JoinKSCustomer_ID");
                    sbSQL.AppendLine("INNER JOIN KS2_RetailChainWarehouse R ON R.KSCustomer_ID = KSC.KSCustomer_ID");
                    // The config key here is channel, Goods_no as WebGoodsNum, barcode as
                    // WebBarcodeNum and WarehouseNo as WarehouseID, the same values Update writes.
                    sbSQL.AppendLine("LEFT JOIN KS2_OnlineWarehouseGoodsConfig C ON R.KSCustomer_ID = C.KSCustomer_ID AND A.Goods_no = C.WebGoodsNum AND A.BarCode = C.WebBarcodeNum AND R.WarehouseNo = C.WarehouseID");
                    sbSQL.AppendLine("LEFT JOIN vGoodsColor GC ON G.Goods_no = GC.Goods_No AND A.ColorID = GC.ColorID");
                    if (!string.IsNullOrWhiteSpace(tempGoodsTableName))
                    {
                        // Filters are applied as inner joins, so a barcode is dropped when its
                        // goods number is absent from the temporary goods list.
                        sbSQL.AppendLine("INNER JOIN [" + tempGoodsTableName + "] TempG ON A.Goods_no = TempG.Goods_no");
                    }
                    if (!string.IsNullOrWhiteSpace(tempWarehouseTableName))
                    {
                        // The warehouse filter matches on WarehouseID, while the config join uses
                        // WarehouseNo.
                        sbSQL.AppendLine("INNER JOIN [" + tempWarehouseTableName + "] TempCW ON R.WarehouseID = TempCW.WarehouseID");
                    }
                    // Shut-out goods and channels with Status 1 are excluded; FindHelper
                    // conditions follow as AND clauses.
                    sbSQL.AppendLine("WHERE ISNULL(G.ShutOut, 0) = 0 AND ISNULL(KSC.Status, 0) <> 1 ");
                    sbSQL.AppendLine(findHelper.GetConditionSQL());
                     
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        foreach (FindParameter param in findHelper.Parameters)
                        {
                            db.AddInParameter(dbCommand, param.Name, param.DbType, param.Value);
                        }
                        // Supplies the channel for the join; a KSCustomer_ID condition, if given,
                        // also filters KSC.KSCustomer_ID through FindHelper.
                        db.AddInParameter(dbCommand, "@JoinKSCustomer_ID", DbType.AnsiString, customerID);

                        DataSet resultDs = db.ExecuteDataSet(dbCommand);
                        resultDs.Tables[0].TableName = "OnlineWarehouseGoodsConfig";
                        result.Result = resultDs;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the SQL built so far with the exception and leaves Result unset.
                Log.Instance.SaveLog("KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin.FindOnlineWarehouseGoodsConfig", ex, sbSQL.ToString());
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
            ResultObject result = new ResultObject { Code = 0 };
             
            DbTransaction dbTransaction = null;
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();
                    // data needs KSCustomer_ID, WarehouseNo, Barcode and IsSynchronism columns; it
                    // is uploaded before the transaction starts, so Rollback does not cover the
                    // upload.
                    string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data);
                    dbTransaction = conn.BeginTransaction();

                    // 清理匹配对应关系
                    sbSQL.Length = 0;
                    // Removes the online goods mapping for every input row, whatever its flag,
                    // keyed on channel, OnlineArea_ID equal to WarehouseNo, and web barcode.
                    // Deleting first lets the insert below rebuild the rows without leaving older
                    // copies behind.
                    sbSQL.AppendLine("DELETE A");
                    sbSQL.AppendLine("FROM KS2_MultiPointOnlineGoods A");
                    sbSQL.AppendLine("INNER JOIN [" + tableName + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.OnlineArea_ID = B.WarehouseNo AND A.WebBarcodeNum = B.Barcode");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = dbTransaction; 
                        dbCommand.ExecuteNonQuery();
                    }

                    // 同步更新KS2_MultiPointOnlineGoods
                    sbSQL.Length = 0;
                    // Recreates mappings only for rows flagged '1'. Both goods-number columns get
                    // Goods_no, both barcode columns get the barcode, and the name and UnitPrice
                    // come from Goods. Example: a row flagged '0' loses its mapping in the delete
                    // and is not re-added; a row whose barcode is not in Barcode is skipped by the
                    // inner join.
                    sbSQL.AppendLine("INSERT KS2_MultiPointOnlineGoods (KSCustomer_ID, OnlineArea_ID, Barcode, WebGoods_No, WebGoodsNum, WebGoods_Name, WebBarcodeNum, Price) ");
                    sbSQL.AppendLine("SELECT A.KSCustomer_ID, A.WarehouseNo, A.BarCode, B.Goods_no, B.Goods_no, C.Goods_name, A.BarCode, C.UnitPrice ");
                    sbSQL.AppendLine("FROM [" + tableName + "] A ");
                    sbSQL.AppendLine("INNER JOIN Barcode B ON A.Barcode = B.Barcode ");
                    sbSQL.AppendLine("INNER JOIN Goods C ON B.Goods_no = C.Goods_no ");
                    sbSQL.AppendLine("WHERE A.IsSynchronism = '1' ");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = dbTransaction;
                        dbCommand.ExecuteNonQuery();
                    }


                    // 更新门店商品线上配置表
                    sbSQL.Length = 0;
                    // Overwrites the flag on existing config rows matched by channel, warehouse
                    // and barcode only; the goods number is not part of this match.
                    sbSQL.AppendLine("UPDATE A ");
                    sbSQL.AppendLine("SET A.IsSynchronism = B.IsSynchronism ");
                    sbSQL.AppendLine("FROM KS2_OnlineWarehouseGoodsConfig A");
                    sbSQL.AppendLine("INNER JOIN [" + tableName + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.WarehouseID = B.WarehouseNo AND A.WebBarcodeNum = B.BarCode");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = dbTransaction;
                        result.Result = dbCommand.ExecuteNonQuery();
                    }
                     
                    // 新增门店商品线上配置表
                    sbSQL.Length = 0; 
                    // Adds config rows for input whose four-part key, with the goods number looked
                    // up from Barcode, has no existing row. It runs after the update, so the
                    // update never sees these new rows.
                    sbSQL.AppendLine("INSERT KS2_OnlineWarehouseGoodsConfig (KSCustomer_ID, WebBarcodeNum, WarehouseID, WebGoodsNum, IsSynchronism)");
                    sbSQL.AppendLine("SELECT A.KSCustomer_ID, A.BarCode, A.WarehouseNo, BAR.Goods_no, A.IsSynchronism");
                    sbSQL.AppendLine("FROM [" + tableName + "] A ");
                    sbSQL.AppendLine("INNER JOIN Barcode BAR ON A.Barcode = BAR.Barcode ");
                    sbSQL.AppendLine("LEFT JOIN KS2_OnlineWarehouseGoodsConfig B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.Barcode = B.WebBarcodeNum AND A.WarehouseNo = B.WarehouseID AND BAR.Goods_no = B.WebGoodsNum");
                    sbSQL.AppendLine("WHERE B.KSCustomer_ID IS NULL AND B.WebBarcodeNum IS NULL AND B.WarehouseID IS NULL AND B.WebGoodsNum IS NULL");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.Transaction = dbTransaction;
                        // Result is replaced by this insert's row count, so the update count above
                        // is not what the caller receives.
                        result.Result = dbCommand.ExecuteNonQuery();
                    }

                    // All four statements share dbTransaction and are committed together, and a
                    // failure after BeginTransaction rolls all of them back.
                    dbTransaction.Commit();
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin.UpdateOnlineWarehouseGoodsConfig", ex, sbSQL.ToString());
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
            ResultDataSet result = new ResultDataSet { Code = 0 };
          
            using (DbConnection conn = db.CreateConnection())
            {
                try
                {
                    conn.Open();
                    // Import columns have Chinese names; the joins pair them with KSCustomer_ID,
                    // WarehouseNo and BarCode.
                    string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data);

                    sbSQL.Length = 0;
                    /*检查线上进销存仓库对应表是否有对应的门店仓库，以及是否匹配商品*/
                    sbSQL.AppendLine("SELECT A.*, '没有对应的线上仓库信息' AS [错误信息]");
                    sbSQL.AppendLine("FROM [" + tableName + "] A");
                    sbSQL.AppendLine("LEFT JOIN KS2_RetailChainWarehouse B ON A.电商渠道编号 = B.KSCustomer_ID AND A.仓库编号 = B.WarehouseNo");
                    sbSQL.AppendLine("WHERE B.KSCustomer_ID IS NULL");
                    sbSQL.AppendLine("UNION ALL");
                    sbSQL.AppendLine("SELECT A.*, '对应的电商渠道已经停用了' AS [错误信息]");
                    sbSQL.AppendLine("FROM [" + tableName + "] A");
                    sbSQL.AppendLine("INNER JOIN KS2_RetailChainWarehouse B ON A.电商渠道编号 = B.KSCustomer_ID AND A.仓库编号 = B.WarehouseNo");
                    sbSQL.AppendLine("INNER JOIN KS2_Customer C ON B.KSCustomer_ID = C.KSCustomer_ID");
                    sbSQL.AppendLine("WHERE ISNULL(C.Status, 0) = 1");
                    sbSQL.AppendLine("UNION ALL");
                    sbSQL.AppendLine("SELECT A.*, '没有对应的条码信息' AS [错误信息]");
                    sbSQL.AppendLine("FROM [" + tableName + "] A");
                    sbSQL.AppendLine("INNER JOIN KS2_RetailChainWarehouse B ON A.电商渠道编号 = B.KSCustomer_ID AND A.仓库编号 = B.WarehouseNo");
                    sbSQL.AppendLine("INNER JOIN KS2_Customer C ON B.KSCustomer_ID = C.KSCustomer_ID AND ISNULL(C.Status, 0) <> 1");
                    sbSQL.AppendLine("LEFT JOIN BarCode D ON A.条形码 = D.BarCode");
                    sbSQL.AppendLine("WHERE D.BarCode IS NULL");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // Rejected rows become the first table of the result DataSet.
                        result.Result = db.ExecuteDataSet(dbCommand);
                        result.Result.Tables[0].TableName = "NotAdoptData";
                    }

                    sbSQL.Length = 0;
                    // Accepted rows are those passing all three checks; the sync text becomes a
                    // bit, with '1' giving true and any other value or null giving false.
                    sbSQL.AppendLine("SELECT A.电商渠道编号, A.仓库编号, A.条形码, CASE A.是否同步 WHEN '1' THEN CAST(1 AS BIT)ELSE CAST(0 AS BIT)END AS [是否同步]");
                    sbSQL.AppendLine("FROM [" + tableName + "] A");
                    sbSQL.AppendLine("INNER JOIN KS2_RetailChainWarehouse B ON A.电商渠道编号 = B.KSCustomer_ID AND A.仓库编号 = B.WarehouseNo ");
                    sbSQL.AppendLine("INNER JOIN KS2_Customer C ON B.KSCustomer_ID = C.KSCustomer_ID AND ISNULL(C.Status, 0) <> 1");
                    sbSQL.AppendLine("INNER JOIN BarCode D ON A.条形码 = D.BarCode ");
                    using (dbCommand = db.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // Copy is needed because a DataTable still owned by the DataSet that
                        // ExecuteDataSet returned cannot be added to result.Result.
                        DataTable dtDataOnlineWarehouseGoodsConfig = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtDataOnlineWarehouseGoodsConfig.TableName = "AdoptData";
                        // The returned set holds NotAdoptData and then AdoptData; a failure in
                        // this second query leaves only the first table, with Code set to -500.
                        result.Result.Tables.Add(dtDataOnlineWarehouseGoodsConfig);
                    } 
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin.UpdateOnlineWarehouseGoodsConfig", ex, sbSQL.ToString());
                    result.Code = -500;
                    result.Message = "未处理异常," + ex.Message + ",详细描述看日志";
                } 
            }
            return result;
        }
    }
}
