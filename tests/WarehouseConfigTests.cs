/*
 * xUnit tests for two warehouse goods configuration data classes, plus one shared failure test.
 * Each test class constructor resets the database with Db.Reset and seeds fixed rows, and xUnit
 * builds a new instance per test, so every test starts from the same data. The tests call the
 * find, update and import-check methods and read results by named table and column. They expect
 * Code 0 on success and -500 when a statement or input fails.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Kingshop.Dal.Tests
{
    public class WarehouseConfigTests
    {
        public WarehouseConfigTests()
        {
            // Reset must run before the inserts, or rows left by an earlier test would change the
            // counts and orderings asserted below.
            Db.Reset();
            // K2's customer row differs from K1's in its fourth column, and the tests expect K2
            // rows to be left out or rejected as a stopped channel. The single config row marks
            // K1/B1/WN1 as synchronised.
            Db.Exec(@"INSERT INTO goods VALUES ('G1','Shirt',99,0,'B','C'),('G2','Coat',199,0,'B','C');
                INSERT INTO barcode VALUES ('B1','G1','01','0','M'),('B2','G1','01','0','L'),('B3','G2','01','0','M');
                INSERT INTO color VALUES ('01','Red');
                INSERT INTO ks2_customer VALUES ('K1','C1','shop1',0,20),('K2','C2','shop2',1,20);
                INSERT INTO ks2_retailchainwarehouse VALUES ('K1','W1','WN1','North'),('K1','W3','WN3','East'),('K2','W2','WN2','South');
                INSERT INTO ks2_multipointonlinegoods (kscustomer_id,onlinearea_id,barcode,webgoodsnum,webgoods_name,webbarcodenum)
                    VALUES ('K1','WN1','B1','G1','Shirt','B1'),('K1','WN1','B2','G1','Shirt','B2'),('K2','WN2','B2','G1','Shirt','B2');
                INSERT INTO ks2_onlinewarehousegoodsconfig VALUES ('K1','B1','WN1','G1',1);");
        }

        /// <summary>
        /// The column order here fixes the order of the values in each object array passed in.
        /// </summary>
        private static DataTable ImportRows(params object[][] rows) => Db.Table("电商渠道编号,线上条形码,仓库ID,线上商品编号,是否同步", rows);

        [Fact]
        public void FindOnlineWarehouseGoodsConfig_ListsActiveChannelRowsWithSyncFlag()
        {
            // K1 has listings for B1 and B2 only. B1 has a config row with flag 1, and B2 has
            // none, so the test expects 0 for it. Colour code 01 resolves to Red.
            var result = new KS2_OnlineWarehouseGoodsConfig().FindOnlineWarehouseGoodsConfig(Db.Condition("KSCustomer_ID", "K1"));
            Assert.Equal(0, result.Code);
            DataRow[] rows = result.Result.Tables["OnlineWarehouseGoodsConfig"].Select("", "BarCode");
            Assert.Equal(new[] { "B1", "B2" }, rows.Select(r => (string)r["BarCode"]));
            Assert.Equal("Red", rows[0]["Color"]);
            Assert.Equal(new[] { 1, 0 }, rows.Select(r => (int)r["IsSynchronism"]));
            Assert.False((bool)rows[0]["Selected"]);
        }

        [Fact]
        public void FindOnlineWarehouseGoodsConfig_FiltersBySyncFlagAndSkipsStoppedChannels()
        {
            var config = new KS2_OnlineWarehouseGoodsConfig();
            // Both K1/B2 and K2/B2 have no config row. Only K1's is expected, because K2's channel
            // counts as stopped.
            DataTable synced = config.FindOnlineWarehouseGoodsConfig(Db.Condition("isSynchronism", "0")).Result.Tables[0];
            Assert.Equal("B2", Assert.Single(synced.Rows.Cast<DataRow>())["BarCode"]);
            Assert.Equal("K1", synced.Rows[0]["KSCustomer_ID"]);
        }

        [Fact]
        public void UpdateOnlineWarehouseGoodsConfig_UpdatesExistingAndInsertsMissingPairs()
        {
            // B1 already has a config row, so it is updated to 0. B2 has none, so it is inserted
            // with 1, and the result of 2 counts both rows.
            DataTable data = Db.Table("KSCustomer_ID,WebBarcodeNum,OnlineArea_ID,WebGoodsNum,IsSynchronism",
                new object[] { "K1", "B1", "WN1", "G1", "0" }, new object[] { "K1", "B2", "WN1", "G1", "1" });
            var result = new KS2_OnlineWarehouseGoodsConfig().UpdateOnlineWarehouseGoodsConfig(data);
            Assert.Equal(0, result.Code);
            Assert.Equal(2, result.Result);
            DataTable rows = Db.Query("SELECT webbarcodenum, issynchronism FROM ks2_onlinewarehousegoodsconfig ORDER BY webbarcodenum");
            Assert.Equal(new[] { 0, 1 }, rows.Rows.Cast<DataRow>().Select(r => (int)r["issynchronism"]));
        }

        [Fact]
        public void UpdateOnlineWarehouseGoodsConfig_FailingStatementGivesCode500AndRollsBack()
        {
            // With only two columns, a statement fails. The config table must still hold exactly
            // its one seeded row, which shows nothing was kept.
            DataTable data = Db.Table("KSCustomer_ID,WebBarcodeNum", new object[] { "K1", "B1" });
            var result = new KS2_OnlineWarehouseGoodsConfig().UpdateOnlineWarehouseGoodsConfig(data);
            Assert.Equal(-500, result.Code);
            Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM ks2_onlinewarehousegoodsconfig"));
        }

        [Fact]
        public void CheckImportOnlineWarehouseGoodsConfig_SortsRowsIntoNotAdoptAndAdopt()
        {
            // Rows, in order: K1/B1 matches a listing and is adopted. K1/B9 has no listing. The K2
            // row belongs to the stopped channel.
            DataTable data = ImportRows(new object[] { "K1", "B1", "WN1", "G1", "1" }, new object[] { "K1", "B9", "WN1", "G1", "1" },
                new object[] { "K2", "B2", "WN2", "G1", "0" });
            var result = new KS2_OnlineWarehouseGoodsConfig().CheckImportOnlineWarehouseGoodsConfig(data);
            Assert.Equal(0, result.Code);
            // Sorting by barcode gives B2 then B9, and Reverse flips that to B9 then B2, matching
            // the order of the expected messages.
            DataRow[] rejected = result.Result.Tables["NotAdoptData"].Select("", "线上条形码");
            Assert.Equal(new[] { "没有对应的线上仓库信息", "对应的电商渠道已经停用了" }, rejected.Reverse().Select(r => (string)r["错误信息"]));
            DataRow adopted = Assert.Single(result.Result.Tables["AdoptData"].Rows.Cast<DataRow>());
            Assert.Equal("B1", adopted["线上条形码"]);
            // The import flag "1" comes back as a bool true.
            Assert.True((bool)adopted["是否同步"]);
        }
    }

    public class WarehouseConfigByYouzanFusionCabinTests
    {
        public WarehouseConfigByYouzanFusionCabinTests()
        {
            Db.Reset();
            // G3 carries 1 in its fourth goods column, and its barcode B3 never shows up in the
            // expected results below. No listings are seeded here.
            Db.Exec(@"INSERT INTO goods VALUES ('G1','Shirt',99,0,'B','C'),('G2','Coat',199,0,'B','C'),('G3','Old',9,1,'B','C');
                INSERT INTO barcode VALUES ('B1','G1','01','0','M'),('B2','G2','01','0','L'),('B3','G3','01','0','M');
                INSERT INTO color VALUES ('01','Red');
                INSERT INTO ks2_customer VALUES ('K1','C1','shop1',0,20),('K2','C2','shop2',1,20);
                INSERT INTO ks2_retailchainwarehouse VALUES ('K1','W1','WN1','North'),('K1','W3','WN3','East'),('K2','W2','WN2','South');
                INSERT INTO ks2_onlinewarehousegoodsconfig VALUES ('K1','B1','WN1','G1',1);");
        }

        [Fact]
        public void FindOnlineWarehouseGoodsConfig_GivesEveryBarcodeAgainstEveryWarehouse()
        {
            // Expected rows are every K1 barcode (B1, B2) paired with every K1 warehouse (WN1,
            // WN3). That gives four rows, and only B1/WN1 takes flag 1 from the config table.
            var result = new KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin().FindOnlineWarehouseGoodsConfig(Db.Condition("KSCustomer_ID", "K1"));
            Assert.Equal(0, result.Code);
            DataRow[] rows = result.Result.Tables["OnlineWarehouseGoodsConfig"].Select("", "BarCode, WarehouseNo");
            Assert.Equal(new[] { "B1/WN1", "B1/WN3", "B2/WN1", "B2/WN3" }, rows.Select(r => r["BarCode"] + "/" + r["WarehouseNo"]));
            Assert.Equal(new[] { 1, 0, 0, 0 }, rows.Select(r => (int)r["IsSynchronism"]));
        }

        [Fact]
        public void FindOnlineWarehouseGoodsConfig_FiltersByGoodsWarehouseAndChannelStatus()
        {
            var finder = new KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin();
            DataSet condition = Db.Condition("KSCustomer_ID", "K1");
            // Extra tables named Goods and KS2_RetailChainWarehouse narrow the result to G2 and
            // W3. W3 is matched by WarehouseID, while the output shows its WarehouseNo, WN3.
            condition.Tables.Add(Db.Table("Goods_No", new object[] { "G2" }));
            condition.Tables[1].TableName = "Goods";
            condition.Tables.Add(Db.Table("WarehouseID", new object[] { "W3" }));
            condition.Tables[2].TableName = "KS2_RetailChainWarehouse";
            DataRow row = Assert.Single(finder.FindOnlineWarehouseGoodsConfig(condition).Result.Tables[0].Rows.Cast<DataRow>());
            Assert.Equal("B2/WN3", row["BarCode"] + "/" + row["WarehouseNo"]);

            // The stopped customer K2 yields no rows, and so does a condition with no entries.
            Assert.Empty(finder.FindOnlineWarehouseGoodsConfig(Db.Condition("KSCustomer_ID", "K2")).Result.Tables[0].Rows);
            Assert.Empty(finder.FindOnlineWarehouseGoodsConfig(Db.Condition()).Result.Tables[0].Rows);
        }

        [Fact]
        public void UpdateOnlineWarehouseGoodsConfig_RebuildsListingsAndConfig()
        {
            // This listing for B1 at WN1 exists beforehand. After the update, only the WN3/B2
            // listing is expected, filled from goods G2.
            Db.Exec("INSERT INTO ks2_multipointonlinegoods (kscustomer_id,onlinearea_id,barcode,webbarcodenum) VALUES ('K1','WN1','B1','B1')");
            DataTable data = Db.Table("KSCustomer_ID,WarehouseNo,BarCode,IsSynchronism",
                new object[] { "K1", "WN1", "B1", "0" }, new object[] { "K1", "WN3", "B2", "1" });
            var result = new KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin().UpdateOnlineWarehouseGoodsConfig(data);
            Assert.Equal(0, result.Code);
            // Two input rows are given, yet the expected result is 1.
            Assert.Equal(1, result.Result);
            DataRow listing = Assert.Single(Db.Query("SELECT * FROM ks2_multipointonlinegoods").Rows.Cast<DataRow>());
            // Price 199 from goods G2 is expected back formatted as 199.00.
            Assert.Equal("WN3/B2/G2/Coat/199.00", string.Join("/", listing["onlinearea_id"], listing["barcode"], listing["webgoodsnum"], listing["webgoods_name"], listing["price"]));
            DataTable config = Db.Query("SELECT webbarcodenum, warehouseid, issynchronism FROM ks2_onlinewarehousegoodsconfig ORDER BY webbarcodenum");
            // B1's existing row is updated to 0, and B2/WN3 is added with 1.
            Assert.Equal(new[] { "B1/WN1/0", "B2/WN3/1" }, config.Rows.Cast<DataRow>().Select(r => r[0] + "/" + r[1] + "/" + r[2]));
        }

        [Fact]
        public void UpdateOnlineWarehouseGoodsConfig_FailingStatementGivesCode500()
        {
            // A table holding only KSCustomer_ID is enough to make a statement fail.
            var result = new KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin().UpdateOnlineWarehouseGoodsConfig(Db.Table("KSCustomer_ID", new object[] { "K1" }));
            Assert.Equal(-500, result.Code);
        }

        [Fact]
        public void CheckImportOnlineWarehouseGoodsConfig_SortsRowsIntoNotAdoptAndAdopt()
        {
            // The rows in order are: a match; unknown warehouse WN9; the stopped channel K2;
            // unknown barcode B9. The rejected messages are expected in that same input order.
            DataTable data = Db.Table("电商渠道编号,仓库编号,条形码,是否同步", new object[] { "K1", "WN1", "B1", "1" },
                new object[] { "K1", "WN9", "B1", "1" }, new object[] { "K2", "WN2", "B1", "1" }, new object[] { "K1", "WN3", "B9", "0" });
            var result = new KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin().CheckImportOnlineWarehouseGoodsConfig(data);
            Assert.Equal(0, result.Code);
            Assert.Equal(new[] { "没有对应的线上仓库信息", "对应的电商渠道已经停用了", "没有对应的条码信息" },
                result.Result.Tables["NotAdoptData"].Rows.Cast<DataRow>().Select(r => (string)r["错误信息"]));
            DataRow adopted = Assert.Single(result.Result.Tables["AdoptData"].Rows.Cast<DataRow>());
            Assert.Equal("WN1", adopted["仓库编号"]);
            Assert.True((bool)adopted["是否同步"]);
        }
    }
}

namespace Torvoza.Kingshop.Dal.Tests
{
    public class ResultErrorTests
    {
        /// <summary>A condition table without its Data column makes each find fail inside its own catch.</summary>
        [Fact]
        public void FindsGiveCode500OnAFailingCondition()
        {
            var broken = new DataSet();
            // The single condition row names KSCustomer_ID under an ID column only.
            broken.Tables.Add(Db.Table("ID", new object[] { "KSCustomer_ID" }));
            Assert.Equal(-500, new KS2_OnlineWarehouseGoodsConfig().FindOnlineWarehouseGoodsConfig(broken).Code);
            Assert.Equal(-500, new KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin().FindOnlineWarehouseGoodsConfig(broken).Code);
            Assert.Equal(-500, new NewDal.KS2_OnlineGoods().GetSpecialPlatformOnlineGoods(broken).Code);
            Assert.Equal(-500, new NewDal.KS2_OnlineGoods().PostOnlineGoodsSettingFind(broken).Code);
            // A table whose only column is x makes both import checks fail.
            Assert.Equal(-500, new KS2_OnlineWarehouseGoodsConfig().CheckImportOnlineWarehouseGoodsConfig(Db.Table("x", new object[] { "1" })).Code);
            Assert.Equal(-500, new KS2_OnlineWarehouseGoodsConfigByYouzanFusionCabin().CheckImportOnlineWarehouseGoodsConfig(Db.Table("x", new object[] { "1" })).Code);
        }
    }
}
