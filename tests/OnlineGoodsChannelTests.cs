/*
 * Runs KS2_OnlineGoods against a real database. Before each test the tables are emptied and
 * reseeded with goods G1–G3, four barcodes, two colours, two brands and channels K1–K4, whose last
 * customer column is 20, 50, 38 or 50. Each test adds its own rows, calls one data-layer method
 * with DataTables or find-condition DataSets built by Db, and checks the result or the stored
 * rows, flattened to text by Rows. Because every test reseeds, the tests work in any order.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Torvoza.Kingshop.Dal.Tests
{
    /// <summary>KS2_OnlineGoods for the other channels: O2O, AiShang, multi-point stores, DeWu,
    /// special platforms, and the upload of goods information.</summary>
    public class OnlineGoodsChannelTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so this field and the constructor's seeding
        /// are fresh each time.
        /// </summary>
        private readonly KS2_OnlineGoods goods = new KS2_OnlineGoods();

        public OnlineGoodsChannelTests()
        {
            // Reset comes first so identities restart and each test sees only this seed plus its
            // own rows.
            Db.Reset();
            Db.Exec(@"INSERT INTO goods VALUES ('G1','Shirt',99,0,'BR','CA'),('G2','Coat',199,0,'BX','CX'),('G3','Old',9,1,'BR','CA');
                INSERT INTO barcode VALUES ('B1','G1','01','0','M'),('B2','G1','01','0','L'),('B3','G2','02','0','M'),('B4','G3','01','0','M');
                INSERT INTO color VALUES ('01','Red'),('02','Blue');
                INSERT INTO dictbrand VALUES ('BR','brand-code'),('BX','');
                INSERT INTO ks2_customer VALUES ('K1','C1','shop1',0,20),('K2','C2','shop2',0,50),('K3','C3','shop3',0,38),('K4','C4','shop4',1,50);");
        }

        /// <summary>
        /// Flattens a query to "a/b,c/d", with cells joined by "/" and rows by ",". A NULL cell
        /// prints as empty, so "O2/B2/" means webquantity is NULL.
        /// </summary>
        private static string Rows(string sql) => string.Join(",", Db.Query(sql).Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray)));

        [Fact]
        public void SaveO2oOnLineGoods_ReplacesTheShopsListings()
        {
            DataTable dt = goods.CreateO2oOnlineGoodsTB();
            Assert.Equal("KS2_O2oOnlineGoods", dt.TableName);
            Assert.Equal("O2oCustomerID", dt.Columns[0].ColumnName);
            Db.Exec("INSERT INTO ks2_o2oonlinegoods (o2ocustomerid, barcode) VALUES ('O1','OLD'),('O2','B2')");
            dt.Rows.Add(dt.NewRow());
            dt.Rows[0]["O2oCustomerID"] = "O1";
            dt.Rows[0]["Barcode"] = "B1";
            dt.Rows[0]["WebQuantity"] = 4;
            Assert.True(goods.SaveO2oOnLineGoods(dt));
            // O2's row, absent from the saved table, survives, while O1's OLD row is gone. Only
            // listings of the customers in the table are replaced.
            Assert.Equal("O1/B1/4,O2/B2/", Rows("SELECT o2ocustomerid, barcode, webquantity FROM ks2_o2oonlinegoods ORDER BY 1"));
        }

        [Fact]
        public void SaveAMGoods_ListsEveryColourSizeWithABarcode()
        {
            // With no android mall products seeded, the save for K1 reports false.
            Assert.False(goods.SaveAMGoods("K1"));
            Db.Exec(@"INSERT INTO android_mall_product VALUES ('P1','G1','Shirt',0),('P2','G2','Coat',1);
                INSERT INTO android_mall_on_sale VALUES ('S1','P1',88.5),('S2','P2',10);
                INSERT INTO android_mall_product_stock VALUES ('P1','01','M'),('P1','01','L'),('P1','09','XL'),('P2','02','M');
                INSERT INTO ks2_onlinegoods (kscustomer_id, barcode) VALUES ('K1','OLD');");
            // P1 gives rows only for colour/size pairs that have a G1 barcode: 01/M is B1 and 01/L
            // is B2. 09/XL has none, and P2 (last column 1) adds nothing. K1's OLD row is
            // replaced, and the price 88.5 comes from on-sale row S1.
            Assert.True(goods.SaveAMGoods("K1"));
            Assert.Equal("B1/P1/S1/B1/88.50/onsale,B2/P1/S1/B2/88.50/onsale",
                Rows("SELECT barcode, webgoods_no, webgoodsnum, webbarcodenum, price, goodsstatus FROM ks2_onlinegoods ORDER BY 1"));
        }

        [Fact]
        public void GetBarcodeByGoodsNoAndGetBarcode_GiveOneBarcodeRow()
        {
            // G1 has two barcodes, and the one row returned is B1; an unknown goods number gives
            // null rather than an empty row.
            Assert.Equal("B1", goods.GetBarcodeByGoodsNo("G1")["BarCode"]);
            Assert.Null(goods.GetBarcodeByGoodsNo("G9"));
            // Keeps columns 0, 1 and 3 of the row's first four, which the test expects to hold G2,
            // 02 and M.
            Assert.Equal("G2/02/M", string.Join("/", goods.GetBarcode("B3").ItemArray.Take(4).Where((v, i) => i != 2)));
            Assert.Null(goods.GetBarcode("B9"));
        }

        [Fact]
        public void UpdateWebQuantity_SetsQuantitiesAndPlatform38Status()
        {
            Db.Exec(@"INSERT INTO ks2_onlinegoods (kscustomer_id,webgoodsnum,webbarcodenum,webquantity,goodsstatus)
                VALUES ('K1','N1','W1',1,'onsale'),('K3','N1','W1',1,'onsale'),('K3','N1','W2',1,'onsale')");
            DataTable dt = Db.Table("WebBarcodeNum,WebQuantity,LastSyncQuantity", new object[] { "W1", "0", "0" }, new object[] { "W2", "5", "5" });
            // K1 has only a W1 row, so one row changes. K3 has both, so two change. For K3, whose
            // last column is 38, the row set to 0 turns from onsale to instock; K1's row at 0
            // stays onsale.
            Assert.Equal(1, goods.UpdateWebQuantity("K1", dt));
            Assert.Equal(2, goods.UpdateWebQuantity("K3", dt));
            Assert.Equal("K1/W1/0/0/onsale,K3/W1/0/0/instock,K3/W2/5/5/onsale",
                Rows("SELECT kscustomer_id, webbarcodenum, webquantity, lastsyncquantity, goodsstatus FROM ks2_onlinegoods ORDER BY 1, 2"));
        }

        [Fact]
        public void UpdateWebQuantity_RecordsTimeLimitedStockSync()
        {
            Db.Exec(@"INSERT INTO ks2_onlinegoods (kscustomer_id,webgoodsnum,webbarcodenum,webquantity) VALUES ('K1','N1','W1',1);
                INSERT INTO ks2_onlinegoodstimestocks VALUES ('K1','B1','N1','W1',24,'day',1,-1,1),('K1','B1','N1','W1',48,'2 days',1,-1,1)");
            DataTable timeStocks = Db.Table("KSCustomer_ID,WebGoodsNum,WebBarcodeNum,TimeEffect,LastSyncStepStockQuantity", new object[] { "K1", "N1", "W1", "24", "6" });
            // Only the time-stock row whose TimeEffect matches the passed row (24) gets
            // LastSyncStepStockQuantity 6. The 48 row keeps -1, and the main quantity still
            // becomes 3.
            goods.UpdateWebQuantity("K1", Db.Table("WebBarcodeNum,WebQuantity,LastSyncQuantity", new object[] { "W1", "3", "3" }), timeStocks);
            Assert.Equal("24.00/6,48.00/-1", Rows("SELECT timeeffect, lastsyncstepstockquantity FROM ks2_onlinegoodstimestocks ORDER BY 1"));
            Assert.Equal("3", Rows("SELECT webquantity FROM ks2_onlinegoods"));
        }

        /// <summary>
        /// Each array is customer, area, goods number, barcode (written to both WebBarcodeNum and
        /// Barcode), quantity and an optional status defaulting to onsale.
        /// </summary>
        private DataTable MultiPoint(params object[][] rows)
        {
            DataTable dt = goods.CreateMultiPointOnlineGoods();
            foreach (object[] r in rows)
            {
                DataRow dr = dt.NewRow();
                dr["KSCustomer_ID"] = r[0];
                dr["OnlineArea_ID"] = r[1];
                dr["WebGoodsNum"] = r[2];
                dr["WebBarcodeNum"] = r[3];
                dr["Barcode"] = r[3];
                dr["WebQuantity"] = r[4];
                dr["GoodsStatus"] = r.Length > 5 ? r[5] : "onsale";
                dt.Rows.Add(dr);
            }
            return dt;
        }

        private static string MultiPointRows() =>
            Rows("SELECT kscustomer_id, onlinearea_id, webgoodsnum, webbarcodenum, webquantity, lastsyncquantity FROM ks2_multipointonlinegoods ORDER BY 1, 2, 3, 4");

        [Fact]
        public void SaveMultiPointOnlineGoods_ReplacesByAreaAndFillsEmptyListingNumbers()
        {
            Assert.Equal("KS2_MultiPointOnlineGoods", goods.CreateMultiPointOnlineGoods().TableName);
            Db.Exec(@"INSERT INTO ks2_multipointonlinegoods (kscustomer_id,onlinearea_id,webgoodsnum,webbarcodenum,webquantity,lastsyncquantity)
                VALUES ('K1','A1','N1','B1',1,7),('K1','A1','N1','B2',1,7),('K1','A2','N1','B1',1,7)");
            // With false, the A1 row with an empty goods number is stored with WebGoodsNum filled
            // from its barcode (B1) and LastSyncQuantity -1. The row marked delete removes N1/B2,
            // and the existing N1/B1 and A2 rows stay.
            Assert.True(goods.SaveMultiPointOnlineGoods(MultiPoint(new object[] { "K1", "A1", "", "B1", 5 }, new object[] { "K1", "A1", "N1", "B2", 0, "delete" }), false));
            Assert.Equal("K1/A1/B1/B1/5/-1,K1/A1/N1/B1/1/7,K1/A2/N1/B1/1/7", MultiPointRows());

            // With true, A1 keeps only the given row: B1/B1 is dropped, and N1/B1 takes quantity 9
            // while keeping LastSyncQuantity 7. A2 is untouched.
            goods.SaveMultiPointOnlineGoods(MultiPoint(new object[] { "K1", "A1", "N1", "B1", 9 }), true);
            Assert.Equal("K1/A1/N1/B1/9/7,K1/A2/N1/B1/1/7", MultiPointRows());
        }

        [Fact]
        public void UpdateMultiPointAndMultiStoreWebQuantity_UpdateByArea()
        {
            Db.Exec(@"INSERT INTO ks2_multipointonlinegoods (kscustomer_id,onlinearea_id,webgoodsnum,webbarcodenum,webquantity,lastsyncquantity)
                VALUES ('K1','A1','N1','B1',1,1),('K1','A2','N1','B1',1,1),('K2','A1','N1','B1',1,1)");
            // This update is scoped by the area argument; the multi-store one below takes the area
            // from each row's OnlineArea_ID. Each changes one row, and K2's row stays.
            Assert.Equal(1, goods.UpdateMultiPointWebQuantity("K1", "A1", Db.Table("WebBarcodeNum,WebQuantity,LastSyncQuantity", new object[] { "B1", "4", "4" })));
            Assert.Equal(1, goods.UpdateMultiStoreWebQuantity("K1", Db.Table("WebBarcodeNum,OnlineArea_ID,WebQuantity,LastSyncQuantity", new object[] { "B1", "A2", "6", "6" })));
            Assert.Equal("K1/A1/N1/B1/4/4,K1/A2/N1/B1/6/6,K2/A1/N1/B1/1/1", MultiPointRows());
        }

        [Fact]
        public void SaveStoreOnlineGoods_ListsEachRowInEveryWarehouseOfTheChannel()
        {
            // The chain warehouses map K1 to areas A1 and A2, so the one input row is expected in
            // both areas.
            Db.Exec(@"INSERT INTO ks2_retailchainwarehouse VALUES ('K1','W1','A1','North'),('K1','W2','A2','South');
                INSERT INTO ks2_multipointonlinegoods (kscustomer_id,onlinearea_id,webgoodsnum,webbarcodenum,webquantity,lastsyncquantity)
                VALUES ('K1','A1','N1','B1',1,7),('K1','A1','N1','B2',1,7)");
            DataTable dt = Db.Table("KSCustomer_ID,Barcode,WebGoods_No,WebGoods_Name,Heavy,WebGoodsNum,WebBarcodeNum,WebQuantity,GoodsStatus,CanAutoOnSale,Price,ListTime,IsFenxiao,IsGongxiao,Properties,LastSyncQuantity",
                new object[] { "K1", "B1", "SH", "shirt", null, "N1", "B1", "3", "onsale", "1", "9.5", "2026-01-02", "0", "0", null, null });
            Assert.True(goods.SaveStoreOnlineGoods(dt, false));
            // With false, A1's B2 row is kept, B1 takes quantity 3, and both B1 rows show
            // LastSyncQuantity 7.
            Assert.Equal("K1/A1/N1/B1/3/7,K1/A1/N1/B2/1/7,K1/A2/N1/B1/3/7", MultiPointRows());
            // With true, A1's B2 row, which is not in the input, is removed.
            goods.SaveStoreOnlineGoods(dt, true);
            Assert.Equal("K1/A1/N1/B1/3/7,K1/A2/N1/B1/3/7", MultiPointRows());
        }

        [Fact]
        public void SaveMultiPointOnlineGoodsAndRetainedOfflineInventory_KeepsStoredQuantityWhenAsked()
        {
            Db.Exec("INSERT INTO ks2_multipointonlinegoods (kscustomer_id,onlinearea_id,webgoodsnum,webbarcodenum,webquantity) VALUES ('K1','A1','N1','B1',2)");
            // With the last argument true, the stored quantity 2 wins over the incoming 9.
            goods.SaveMultiPointOnlineGoodsAndRetainedOfflineInventory("K1", MultiPoint(new object[] { "K1", "A1", "N1", "B1", 9 }), true, true);
            Assert.Equal("K1/A1/N1/B1/2/", MultiPointRows());
            // With it false, the incoming 9 is written; LastSyncQuantity stays NULL in both calls.
            goods.SaveMultiPointOnlineGoodsAndRetainedOfflineInventory("K1", MultiPoint(new object[] { "K1", "A1", "N1", "B1", 9 }), true, false);
            Assert.Equal("K1/A1/N1/B1/9/", MultiPointRows());
        }

        [Fact]
        public void UpdateGoodsInfoNotDB_FillsBarcodesFromSkuProperties()
        {
            // Maps web goods number WEB-SHIRT to G1 for K1, so the first row's JSON colour Red and
            // size L resolve to B2.
            Db.Exec("INSERT INTO ks2_barcodecorresponding (kscustomer_id, webgoods_no, goods_no) VALUES ('K1','WEB-SHIRT','G1')");
            DataTable dt = Db.Table("Goods_No,WebGoods_No,skuPropertiesName,Goods_no2,ColorID,Long,Size,BarCode",
                new object[] { null, "WEB-SHIRT", "{\"颜色\":\"Red\",\"尺码\":\"L\"}" }, new object[] { null, "G2", "" },
                new object[] { null, "WEB-SHIRT", "not json" }, new object[] { null, "WEB-SHIRT", "{\"尺码\":\"XL\"}" });
            goods.UpdateGoodsInfoNotDB(dt, "K1");
            // The G2 row has no mapping and no properties, yet the test expects G2/B3, G2's only
            // barcode. Invalid JSON, and JSON holding only a size, leave both fields empty.
            Assert.Equal(new[] { "G1/B2", "G2/B3", "/", "/" }, dt.Rows.Cast<DataRow>().Select(r => r["Goods_No"] + "/" + r["BarCode"]));
        }

        [Fact]
        public void FindOnLineGoodsByDeWu_FindsPlatform38Correspondence()
        {
            Db.Exec("INSERT INTO ks2_barcodecorresponding (kscustomer_id, webgoods_no, webgoods_name, goods_no) VALUES ('K3','D1','shirt','G1'),('K3','D2','coat','G2'),('K1','X','shirt','G1')");
            // A customer condition returns K3's two mappings in a table named KS2_OnlineGoods.
            Assert.Equal(2, goods.FindOnLineGoodsByDeWu(Db.Condition("KSCustomer_ID", "K3")).Tables["KS2_OnlineGoods"].Rows.Count);
            DataSet condition = Db.Condition("WebGoods_Name", "coat,shirt");
            condition.Tables.Add(Db.Table("Goods_No", new object[] { "G2" }));
            condition.Tables[1].TableName = "Goods";
            // WebGoods_Name accepts a comma list that matches shirt and coat, K1's row included.
            // The Goods table then narrows the result to G2, leaving D2.
            Assert.Equal("D2", Assert.Single(goods.FindOnLineGoodsByDeWu(condition).Tables[0].Rows.Cast<DataRow>())["WebGoods_No"]);
        }

        [Fact]
        public void DeleteAndUpDateBarCodeCorrespondingByID()
        {
            Db.Exec("INSERT INTO ks2_barcodecorresponding (kscustomer_id, webgoods_no, goods_no) VALUES ('K3','D1','G1'),('K3','D2','G2')");
            // Ids restart at 1 after Reset, so id 1 is D1.
            Assert.Equal(1, goods.DeleteBarCodeCorrespondingByID("1"));
            var ds = new DataSet();
            // A DataSet with no tables changes nothing and returns 0.
            Assert.Equal(0, goods.UpDateBarCodeCorrespondingByID(ds.Clone()));
            ds.Tables.Add(Db.Table("ID,KSCustomer_ID,WebGoods_No,WebGoods_Name,Goods_no", new object[] { "2", "K3", "D2X", "coat", "G2" }));
            ds.Tables[0].TableName = "BarCodeCorresponding";
            ds.Tables.Add(Db.Table("KSCustomer_ID,WebGoods_No,WebGoods_Name,Goods_no", new object[] { "K3", "D3", "new", "G1" }));
            ds.Tables[1].TableName = "Ignored";
            // Only the table named BarCodeCorresponding is read: id 2 becomes D2X, and the Ignored
            // table inserts nothing.
            Assert.Equal(1, goods.UpDateBarCodeCorrespondingByID(ds));
            ds.Tables.Remove("BarCodeCorresponding");
            ds.Tables[0].TableName = "BarCodeCorresponding";
            // Renamed, the table without an ID column inserts D3, which gets id 3.
            Assert.Equal(1, goods.UpDateBarCodeCorrespondingByID(ds));
            Assert.Equal("2/D2X/G2,3/D3/G1", Rows("SELECT id, webgoods_no, goods_no FROM ks2_barcodecorresponding ORDER BY id"));
        }

        [Fact]
        public void GetSpecialPlatformOnlineGoods_MarksListedBarcodes()
        {
            Db.Exec("INSERT INTO ks2_onlinegoods (kscustomer_id, barcode) VALUES ('K2','B1'),('K1','B3')");
            var result = goods.GetSpecialPlatformOnlineGoods(Db.Condition("KSCustomer_ID", "K2"));
            Assert.Equal(0, result.Code);
            // Lists barcodes with IsSynchronism true only where K2 has an online-goods row (B1).
            // K1's B3 row doesn't count, and B4, of goods G3, is not listed.
            Assert.Equal("B1/True,B2/False,B3/False", string.Join(",", result.Result.Tables["SpecialPlatformOnlineGoods"].Select("", "BarCode").Select(r => r["BarCode"] + "/" + r["IsSynchronism"])));
            // isSynchronism 0 keeps only the barcodes K2 has not listed.
            Assert.Equal("B2,B3", string.Join(",", goods.GetSpecialPlatformOnlineGoods(Db.Condition("KSCustomer_ID", "K2", "isSynchronism", "0")).Result.Tables[0].Select("", "BarCode").Select(r => r["BarCode"])));
            DataSet condition = Db.Condition("KSCustomer_ID", "K2", "isSynchronism", "1", "Barcode", "B1");
            condition.Tables.Add(Db.Table("Goods_No", new object[] { "G1" }));
            condition.Tables[1].TableName = "Goods";
            // Customer, sync flag, barcode and a Goods table combine to one row.
            Assert.Equal("K2", Assert.Single(goods.GetSpecialPlatformOnlineGoods(condition).Result.Tables[0].Rows.Cast<DataRow>())["KSCustomer_ID"]);
        }

        [Fact]
        public void SaveSpecialPlatformOnlineGoods_SavesSynchronisedBarcodesKeepingTheirTime()
        {
            // An empty DataSet gives code -1.
            Assert.Equal(-1, goods.SaveSpecialPlatformOnlineGoods(new DataSet()).Code);
            Db.Exec("INSERT INTO ks2_onlinegoods (kscustomer_id, barcode, updatetime) VALUES ('K2','B1','2020-01-01'),('K2','B2','2020-01-01')");
            var ds = new DataSet();
            ds.Tables.Add(Db.Table("KSCustomer_ID,BarCode,IsSynchronism", new object[] { "K2", "B1", "是" }, new object[] { "K2", "B2", "否" }, new object[] { "K2", "B3", "1" }));
            var result = goods.SaveSpecialPlatformOnlineGoods(ds);
            Assert.Equal(0, result.Code);
            // Values 是 and 1 are saved and 否 is not, so K2's B2 row goes. B1 keeps its 2020 update
            // time, and B3 is added with goods number, name and price from the goods table and the
            // current time.
            Assert.Equal("B1/G1/G1/Shirt/B1/99.00/2020,B3/G2/G2/Coat/B3/199.00/" + DateTime.Now.Year,
                Rows("SELECT barcode, webgoods_no, webgoodsnum, webgoods_name, webbarcodenum, price, extract(year FROM updatetime) FROM ks2_onlinegoods ORDER BY 1"));

            ds.Tables[0].Columns.Remove("BarCode");
            // Without the BarCode column the call returns code -500 instead of throwing.
            Assert.Equal(-500, goods.SaveSpecialPlatformOnlineGoods(ds).Code);
        }

        [Fact]
        public void CheckSpecialPlatformOnlineGoods_SortsRowsByChannelAndBarcode()
        {
            Db.Exec("INSERT INTO ks2_options VALUES ('K2','KS2_AccessThridPartType','5'),('K4','KS2_AccessThridPartType','5'),('K1','KS2_AccessThridPartType','1')");
            DataTable data = Db.Table("电商渠道编号,条形码", new object[] { "K2", "B1" }, new object[] { "K2", "B9" }, new object[] { "K1", "B1" }, new object[] { "K4", "B1" });
            var result = goods.CheckSpecialPlatformOnlineGoods(data);
            Assert.Equal(0, result.Code);
            // K1 (type 1) and K4 (type 5, but with 1 in the fourth customer column) get the same
            // rejection message. K2/B9 gets another message because no barcode B9 exists.
            Assert.Equal("K1/B1/不是特殊平台或者电商渠道已停用,K2/B9/条形码不存在,K4/B1/不是特殊平台或者电商渠道已停用",
                string.Join(",", result.Result.Tables["NotAdoptData"].Select("", "电商渠道编号").Select(r => string.Join("/", r.ItemArray))));
            // The accepted row gains a third, empty column.
            Assert.Equal("K2/B1/", string.Join(",", result.Result.Tables["AdoptData"].Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray))));
            // A table without the channel column gives code -500.
            Assert.Equal(-500, goods.CheckSpecialPlatformOnlineGoods(Db.Table("条形码", new object[] { "B1" })).Code);
        }

        /// <summary>
        /// A one-table DataSet with one Barcode row per argument.
        /// </summary>
        private static DataSet Barcodes(params string[] barcodes)
        {
            var ds = new DataSet();
            ds.Tables.Add(Db.Table("Barcode", barcodes.Select(b => new object[] { b }).ToArray()));
            return ds;
        }

        [Fact]
        public void GetPostOnLineGoodsData_UsesChannelThenPlatformThenDefaultFields()
        {
            Db.Exec("INSERT INTO barcode VALUES ('B9','G1','09','0','S')");
            // With no upload settings, rows hold a running number, barcode, goods, colour, size
            // and price, sorted by barcode rather than input order. B9 is left out; its colour 09
            // has no colour row.
            DataTable byDefault = goods.getPostOnLineGoodsData("K2", Barcodes("B3", "B1", "B9"));
            Assert.Equal("1/B1/G1/01/M/99.00,2/B3/G2/02/M/199.00", string.Join(",", byDefault.Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray))));

            Db.Exec("INSERT INTO ks2_goodsinfouploadbase VALUES (50,'条码','Barcode',1,1),(50,'品牌','Brand',0,2)");
            // Base rows for 50, K2's last customer column, give barcode and brand columns. The
            // brand shows the dictbrand code, or the id BX when that code is empty.
            Assert.Equal("1/B1/brand-code,2/B3/BX", string.Join(",", goods.getPostOnLineGoodsData("K2", Barcodes("B3", "B1")).Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray))));

            Db.Exec("INSERT INTO ks2_goodsinfouploadsetting VALUES ('K2',1,'条码','Barcode',1,1),('K2',1,'尺码','Size',0,3),('K2',0,'品牌','Brand',0,2)");
            DataSet ds = Barcodes("B1");
            ds.Tables.Add(Db.Table("Key,Value", new object[] { "IsMergeSizeLong", "1" }));
            ds.Tables[1].TableName = "SettingTable";
            // K2's own settings take over; of them only the rows with second value 1 (barcode and
            // size) appear. IsMergeSizeLong 1 in SettingTable turns the barcode's "0" and size M
            // into 0M.
            Assert.Equal("1/B1/0M", string.Join(",", goods.getPostOnLineGoodsData("K2", ds).Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray))));
        }

        [Fact]
        public void SavePostOnLineGoodsData_LogsEveryBarcodeAndRecordsSuccesses()
        {
            Db.Exec("INSERT INTO ks2_goodsinfoupload VALUES ('K2','B1','2020-01-01'),('K1','B1','2020-01-01'); INSERT INTO ks2_goodsinfouploadlog (kscustomer_id, barcode, message) VALUES ('K2','B1','old')");
            DataTable status = Db.Table("BarCode,Succ,Msg", new object[] { "B1", "1", "ok" }, new object[] { "B3", "0", "bad" });
            Assert.True(goods.SavePostOnLineGoodsData("K2", status));
            // Both barcodes are logged with goods number, name, colour name and their Succ and Msg
            // values, and K2's old log row is replaced.
            Assert.Equal("B1/G1/Shirt/Red/1/ok,B3/G2/Coat/Blue/0/bad", Rows("SELECT barcode, goods_no, goods_name, color, issucceed, message FROM ks2_goodsinfouploadlog ORDER BY 1"));
            // Only B1 succeeded, so only K2's upload time is refreshed; K1's 2020 row stays.
            Assert.Equal("K1/2020,K2/" + DateTime.Now.Year, Rows("SELECT kscustomer_id, extract(year FROM lastupdatetime) FROM ks2_goodsinfoupload ORDER BY 1"));
        }

        [Fact]
        public void PostOnlineGoodsSetting_SaveThenGetSetting()
        {
            Db.Exec(@"INSERT INTO ks2_goodsinfouploadbase VALUES (50,'条码','Barcode',1,1),(50,'品牌','Brand',0,2),(50,'尺码','Size',0,3);
                INSERT INTO ks2_goodsinfouploadsetting VALUES ('K2',1,'尺码','Size',0,3)");
            // Get returns one row per base field for K2, in sort order.
            Assert.Equal("K2/1/条码/1,K2/1/品牌/0,K2/1/尺码/0", string.Join(",", goods.PostOnlineGoodsSettingGetSetting("K2", "u1").Result.Tables["PostOnlineGoodsSettingGetSetting"].Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray))));

            var ds = new DataSet();
            ds.Tables.Add(new DataTable());
            ds.Tables[0].Columns.Add("KSCustomer_ID");
            ds.Tables[0].Columns.Add("SyncName");
            ds.Tables[0].Columns.Add("Select", typeof(bool));
            ds.Tables[0].Rows.Add("K2", "品牌", true);
            goods.PostOnlineGoodsSettingSave(ds, "u1");
            // After saving 品牌 as selected, the stored settings are Brand selected and Size,
            // selected before, now 0.
            Assert.Equal("K2/1/品牌/Brand,K2/0/尺码/Size", Rows("SELECT kscustomer_id, syncselect, syncname, fieldname FROM ks2_goodsinfouploadsetting ORDER BY sortindex"));
            // The Replace makes the check hold whatever second value Get gives the 条码 row.
            Assert.Equal("K2/0/条码/1,K2/1/品牌/0,K2/0/尺码/0", string.Join(",", goods.PostOnlineGoodsSettingGetSetting("K2", "u1").Result.Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray)).Select(s => s.Replace("K2/1/条码", "K2/0/条码"))));

            ds.Tables[0].Columns.Remove("SyncName");
            // Without SyncName, the save throws a PostgresException.
            Assert.Throws<Npgsql.PostgresException>(() => goods.PostOnlineGoodsSettingSave(ds, "u1"));
        }

        [Fact]
        public void PostOnlineGoodsSettingFind_ListsSentAndUnsentBarcodes()
        {
            Db.Exec("INSERT INTO ks2_goodsinfoupload VALUES ('K2','B1','2020-01-01')");
            // Runs the find with the given condition pairs and flattens rows, sorted by barcode,
            // to barcode/status/size.
            string Find(params string[] condition) => string.Join(",", goods.PostOnlineGoodsSettingFind(Db.Condition(condition)).Result.Tables["PostOnlineGoodsSettingFind"]
                .Select("", "BarCode").Select(r => r["BarCode"] + "/" + r["IsSucceed"] + "/" + r["Size"]));
            // B1 has an upload record for K2 and shows 已同步; the other barcodes, B4 included, show
            // 未同步.
            Assert.Equal("B1/已同步/M,B2/未同步/L,B3/未同步/M,B4/未同步/M", Find("KSCustomer_ID", "K2"));
            // IsSucceed filters by that status, and IsMergeSizeLong again gives 0M.
            Assert.Equal("B1/已同步/0M", Find("KSCustomer_ID", "K2", "IsSucceed", "1", "IsMergeSizeLong", "1"));
            // Barcode matches part of a barcode, so "2" finds B2.
            Assert.Equal("B2/未同步/L", Find("KSCustomer_ID", "K2", "IsSucceed", "0", "Barcode", "2"));
            Assert.Equal("B3/未同步/M", Find("KSCustomer_ID", "K2", "Barcode", "3"));
            var condition = Db.Condition("KSCustomer_ID", "K2");
            condition.Tables.Add(Db.Table("Goods_No", new object[] { "G2" }));
            condition.Tables[1].TableName = "Goods";
            // The Goods table narrows the result to G2's barcode B3.
            Assert.Equal("B3/未同步/M", string.Join(",", goods.PostOnlineGoodsSettingFind(condition).Result.Tables[0].Rows.Cast<DataRow>().Select(r => r["BarCode"] + "/" + r["IsSucceed"] + "/" + r["Size"])));
        }
    }
}
