/*
 * Exercises KS2_OnlineGoodsRelate against a test database that Db resets and seeds before each
 * test: three channels, two goods with one barcode each, and suite S1 built from both barcodes.
 * Each test seeds relation rows through raw SQL, calls one public method, and checks the outcome
 * by querying ks2_onlinegoodsrelate and the log tables directly. Listing builds input rows in the
 * column layout that GetOnlineGoodsRelateEmpty returns, and every Save call here is fed that
 * layout. Keys sorts results so assertions don't depend on row order. Channel K1 carries the last
 * ks2_customer value 20 and K2 carries 36, and the pruning and logging tests rely on that
 * difference.
 */
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Torvoza.Kingshop.Dal.Tests
{
    public class OnlineGoodsRelateTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this object and the constructor's reset
        /// are fresh every time.
        /// </summary>
        private readonly KS2_OnlineGoodsRelate relate = new KS2_OnlineGoodsRelate();

        /// <summary>
        /// Runs before every test, and Db.Reset clears rows left by earlier tests before seeding.
        /// The suite lines give B1 quantity 2 at price 50 and B2 quantity 1 at price 80, which the
        /// suite expansion test reads back.
        /// </summary>
        public OnlineGoodsRelateTests()
        {
            Db.Reset();
            Db.Exec(@"INSERT INTO goods VALUES ('G1','Shirt',99,0,'B','C'),('G2','Coat',199,0,'B','C');
                INSERT INTO barcode VALUES ('B1','G1','01','0','M'),('B2','G2','01','0','L');
                INSERT INTO color VALUES ('01','Red');
                INSERT INTO ks2_customer VALUES ('K1','C1','shop1',0,20),('K2','C2','shop2',0,36),('K3','C3','shop3',1,20);
                INSERT INTO ks2_suite VALUES ('S1','Gift set');
                INSERT INTO ks2_suitegoods VALUES ('S1','B1',50,2),('S1','B2',80,1);");
        }

        /// <summary>
        /// Sorts rows by WebBarcodeNum through DataTable.Select with an empty filter and joins the
        /// values with commas, so assertions compare keys without relying on query order;
        /// duplicates stay, so two W1 rows give "W1,W1".
        /// </summary>
        private static string Keys(DataTable dt) =>
            string.Join(",", dt.Select("", "WebBarcodeNum").Select(r => r["WebBarcodeNum"]));

        /// <summary>
        /// Each inner array holds channel, listing number, SKU number and status in that order, and
        /// must have at least four entries. SkuOuterID is derived from the SKU number (W1 gives
        /// outer-W1), and WebQuantity is fixed at 5, which the update test reads back.
        /// </summary>
        private DataTable Listing(params string[][] rows)
        {
            DataTable dt = relate.GetOnlineGoodsRelateEmpty();
            foreach (string[] r in rows)
            {
                DataRow dr = dt.NewRow();
                dr["KSCustomer_ID"] = r[0];
                dr["WebGoodsNum"] = r[1];
                dr["WebBarcodeNum"] = r[2];
                dr["GoodsStatus"] = r[3];
                dr["SkuOuterID"] = "outer-" + r[2];
                dr["WebQuantity"] = 5;
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// K1 gets two goods relations (W1 to B1, W2 to B2) and one suite relation (W3 to S1); K3
        /// repeats K1's N1/W1 key under another channel.
        /// </summary>
        private static void SeedRelations() => Db.Exec(@"INSERT INTO ks2_onlinegoodsrelate (kscustomer_id,webgoodsnum,webbarcodenum,barcode,relatetype,webgoods_name,goodsstatus,price,skuouterid)
            VALUES ('K1','N1','W1','B1','货品','shirt','onsale',10,'o1'),('K1','N2','W2','B2','货品','coat','instock',20,'o2'),
                   ('K1','N3','W3','S1','套餐','set','onsale',30,'o3'),('K3','N1','W1','B1','货品','shirt','onsale',10,'o1')");

        [Fact]
        public void GetOnlineGoodsRelateEmpty_GivesTheLayoutSaveReads()
        {
            DataTable dt = relate.GetOnlineGoodsRelateEmpty();
            Assert.Empty(dt.Rows);
            // Sixteen columns including IsFenxiao; any change to the layout breaks this count.
            Assert.Equal(16, dt.Columns.Count);
            Assert.True(dt.Columns.Contains("IsFenxiao"));
        }

        [Fact]
        public void GetPDDOnlineGoodsRelateEmpty_GivesEveryColumn()
        {
            DataTable dt = relate.GetPDDOnlineGoodsRelateEmpty();
            Assert.Empty(dt.Rows);
            Assert.True(dt.Columns.Contains("carousel_gallery_list"));
            Assert.True(dt.Columns.Contains("RelateType"));
        }

        [Fact]
        public void Save_UpdatesKeepsMappingInsertsNewAndDropsDuplicates()
        {
            // The stored K2 W1 row already maps to B1 with quantity 1, and Save must keep that
            // mapping while taking the new quantity.
            Db.Exec("INSERT INTO ks2_onlinegoodsrelate (kscustomer_id,webgoodsnum,webbarcodenum,barcode,relatetype,webquantity) VALUES ('K2','N1','W1','B1','货品',1)");
            // The input holds W1 and then W2 twice; the repeated W2 must not produce a second
            // stored row.
            Assert.True(relate.Save("K2", Listing(new[] { "K2", "N1", "W1", "onsale" }, new[] { "K2", "N1", "W2", "onsale" }, new[] { "K2", "N1", "W2", "onsale" })));
            DataTable rows = Db.Query("SELECT * FROM ks2_onlinegoodsrelate ORDER BY webbarcodenum");
            Assert.Equal(2, rows.Rows.Count);
            // W1 keeps barcode and relate type from the stored row and takes quantity 5 from
            // Listing.
            Assert.Equal("B1/货品/5", rows.Rows[0]["barcode"] + "/" + rows.Rows[0]["relatetype"] + "/" + rows.Rows[0]["webquantity"]);
            // The inserted W2 has no mapping yet, so its barcode stays null.
            Assert.Equal(System.DBNull.Value, rows.Rows[1]["barcode"]);
        }

        [Fact]
        public void Save_DeleteRowsRemoveTheListing()
        {
            SeedRelations();
            // Passing false saves only the given rows. A row whose status is "delete" removes its
            // stored relation, while W2 and W3, absent from the input, stay.
            relate.Save("K1", Listing(new[] { "K1", "N1", "W1", "delete" }), false);
            Assert.Equal("W2,W3", Keys(Db.Query("SELECT webbarcodenum FROM ks2_onlinegoodsrelate WHERE kscustomer_id = 'K1'")));
        }

        [Fact]
        public void Save_IsAllPrunesPlatform20AndLogsTheDeletedRows()
        {
            SeedRelations();
            // The default third argument does a full save, which for K1 deletes every stored
            // relation missing from the input.
            relate.Save("K1", Listing(new[] { "K1", "N1", "W1", "onsale" }));
            Assert.Equal("W1", Keys(Db.Query("SELECT webbarcodenum FROM ks2_onlinegoodsrelate WHERE kscustomer_id = 'K1'")));
            // One log header for the save, billed to the channel. Each deleted relation adds a
            // detail row with its listing number, SKU number, outer ID and barcode, and the suite
            // relation records S1 as its barcode.
            DataRow log = Assert.Single(Db.Query("SELECT * FROM logdata").Rows.Cast<DataRow>());
            Assert.Equal("K1/货品对应关系/下载后删除货品", log["billno"] + "/" + log["module"] + "/" + log["action"]);
            DataTable details = Db.Query("SELECT * FROM logdatadetail ORDER BY oldvalue");
            Assert.Equal(new[] { "WebGoodsNum:N2,WebBarcodeNum:W2,SkuOuterID:o2,Barcode:B2", "WebGoodsNum:N3,WebBarcodeNum:W3,SkuOuterID:o3,Barcode:S1" },
                details.Rows.Cast<DataRow>().Select(r => (string)r["oldvalue"]));
            // Detail rows link to the header through its logid.
            Assert.All(details.Rows.Cast<DataRow>(), r => Assert.Equal(log["logid"], r["logid"]));
        }

        [Fact]
        public void Save_IsAllKeepsMissingRowsOfOtherPlatformsAndSkipsLogInVersion30()
        {
            // K2 has the other platform value, so its W2 must survive the full save even though it
            // is missing from the input. The Version option 3.0 stays set for the rest of the
            // test.
            Db.Exec(@"INSERT INTO ks2_onlinegoodsrelate (kscustomer_id,webgoodsnum,webbarcodenum) VALUES ('K2','N1','W1'),('K2','N2','W2');
                INSERT INTO ks2_systemoptions VALUES ('Version','3.0')");
            relate.Save("K2", Listing(new[] { "K2", "N1", "W1", "onsale" }));
            Assert.Equal("W1,W2", Keys(Db.Query("SELECT webbarcodenum FROM ks2_onlinegoodsrelate")));

            // K1 is still pruned under version 3.0, but no log rows are written.
            SeedRelations();
            relate.Save("K1", Listing(new[] { "K1", "N1", "W1", "onsale" }));
            Assert.Equal("W1", Keys(Db.Query("SELECT webbarcodenum FROM ks2_onlinegoodsrelate WHERE kscustomer_id = 'K1'")));
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM logdata"));
        }

        [Fact]
        public void WriteDeleteGoodsRelateLogDetail_TakesTheChannelFromTheRowsWhenNoneIsGiven()
        {
            // The static log writer works on a connection the caller opens; the rows to log go
            // into a temporary table made through DataTableToSqlTmpTable, and the method receives
            // its returned name.
            var db = Torvoza.Core.DatabaseService.NewDatabase();
            using var conn = db.CreateConnection();
            conn.Open();
            string table = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn,
                Db.Table("KSCustomer_ID,WebGoodsNum,WebBarcodeNum,SkuOuterID,Barcode", new object[] { "K9", "N1", "W1", "o1", "B1" }));
            // An empty channel id makes the method take billno from the rows' KSCustomer_ID, here
            // K9, for both header and detail.
            KS2_OnlineGoodsRelate.WriteDeleteGoodsRelateLogDetail(db, conn, new System.Text.StringBuilder(), "", "m", "a", table);
            Assert.Equal("K9", Db.Scalar("SELECT billno FROM logdata"));
            Assert.Equal("K9", Db.Scalar("SELECT billno FROM logdatadetail"));

            // A temporary table with columns but no rows writes no header, so the count stays at
            // the one from the first call.
            KS2_OnlineGoodsRelate.WriteDeleteGoodsRelateLogDetail(db, conn, new System.Text.StringBuilder(), "K1", "m", "a",
                Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, conn, Db.Table("KSCustomer_ID,WebGoodsNum,WebBarcodeNum,SkuOuterID,Barcode")));
            Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM logdata"));
        }

        [Fact]
        public void SavePDDOnlineGoodsRelate_UpdatesAndInsertsWithPddColumns()
        {
            // The stored W1 row holds cat_id 'old'; the save overwrites it and inserts W2.
            Db.Exec("INSERT INTO ks2_onlinegoodsrelate (kscustomer_id,webgoodsnum,webbarcodenum,cat_id) VALUES ('K1','N1','W1','old')");
            DataTable dt = relate.GetPDDOnlineGoodsRelateEmpty();
            dt.Rows.Add(dt.NewRow());
            dt.Rows.Add(dt.NewRow());
            // DataRow is a reference type, so setting fields through the tuple writes into dt.
            foreach (var (row, sku) in new[] { (dt.Rows[0], "W1"), (dt.Rows[1], "W2") })
            {
                row["KSCustomer_ID"] = "K1";
                row["WebGoodsNum"] = "N1";
                row["WebBarcodeNum"] = sku;
                row["cat_id"] = "cat-" + sku;
                row["market_price"] = 12.5m;
            }
            Assert.True(relate.SavePDDOnlineGoodsRelate("K1", dt));
            DataTable rows = Db.Query("SELECT cat_id, market_price FROM ks2_onlinegoodsrelate ORDER BY webbarcodenum");
            Assert.Equal(new[] { "cat-W1", "cat-W2" }, rows.Rows.Cast<DataRow>().Select(r => (string)r["cat_id"]));
            // market_price reaches the inserted W2 row with its value intact.
            Assert.Equal(12.5m, rows.Rows[1]["market_price"]);
        }

        [Fact]
        public void Find_GoodsSuitesBothAndNeither()
        {
            SeedRelations();
            // With no goods or suite tables only channel conditions apply. The expected keys hold
            // W1 once, so K3's relation is not in the result.
            DataSet neither = Db.Condition("KSCustomer_ID", "K1,K3");
            Assert.Equal("W1,W2,W3", Keys(relate.Find(neither).Result.Tables[0]));

            DataSet goods = Db.Condition("KSCustomer_ID", "K1");
            // G1 owns only B1, so only the W1 relation matches this goods filter.
            goods.Tables.Add(Db.Table("Goods_No", new object[] { "G1" }));
            goods.Tables[1].TableName = "Goods";
            DataTable byGoods = relate.Find(goods).Result.Tables[0];
            Assert.Equal("W1", Keys(byGoods));
            // Find joins goods, color and channel data: the name comes from goods, the color name
            // from colorid 01 and the seller number from ks2_customer, and the status comes back
            // as a display label rather than the stored onsale.
            Assert.Equal("Shirt/Red/出售/shop1", byGoods.Rows[0]["Goods_Name"] + "/" + byGoods.Rows[0]["Color"] + "/" + byGoods.Rows[0]["GoodsStatus"] + "/" + byGoods.Rows[0]["SellerNo"]);

            // The suite list holds S1 and a value containing a single quote; the query still runs
            // and returns only the suite relation W3, named after the suite.
            DataSet suites = Db.Condition("KSCustomer_ID", "K1", "SuitID", "S1,X'Y");
            DataTable bySuite = relate.Find(suites).Result.Tables[0];
            Assert.Equal("W3", Keys(bySuite));
            Assert.Equal("Gift set", bySuite.Rows[0]["Goods_Name"]);

            // Adding SuitID to the goods query's condition table returns goods and suite matches
            // together: W1 through G1 and W3 through S1.
            goods.Tables[0].Rows.Add("SuitID", "S1");
            Assert.Equal("W1,W3", Keys(relate.Find(goods).Result.Tables[0]));
        }

        [Fact]
        public void SaveRelate_MapsRowsOfSeveralChannels()
        {
            // Both channels hold the same N1/W1 key, so SaveRelate must match on channel as well
            // to give each channel its own mapping.
            Db.Exec("INSERT INTO ks2_onlinegoodsrelate (kscustomer_id,webgoodsnum,webbarcodenum) VALUES ('K1','N1','W1'),('K2','N1','W1')");
            var ds = new DataSet();
            ds.Tables.Add(Db.Table("KSCustomer_ID,WebGoodsNum,WebBarcodeNum,BarCode,RelateType,WebGoods_No",
                new object[] { "K1", "N1", "W1", "B1", "货品", "G1" }, new object[] { "K2", "N1", "W1", "S1", "套餐", "S1" }));
            relate.SaveRelate(ds, "user");
            // Ordered by channel, K1 gets goods B1 and K2 gets suite S1.
            Assert.Equal(new[] { "B1/货品", "S1/套餐" }, Db.Query("SELECT barcode, relatetype FROM ks2_onlinegoodsrelate ORDER BY kscustomer_id")
                .Rows.Cast<DataRow>().Select(r => r[0] + "/" + r[1]));
        }

        [Fact]
        public void GetAllBarcodeByWebBarcodeNum_ExpandsSuitesPerPlatform()
        {
            SeedRelations();
            // A second K1 relation on SKU W3, under N4, also maps to S1, so W3 now resolves
            // through two relations.
            Db.Exec("INSERT INTO ks2_onlinegoodsrelate (kscustomer_id,webgoodsnum,webbarcodenum,barcode,relatetype) VALUES ('K1','N4','W3','S1','套餐')");
            // A goods relation expands to itself: one row with quantity 1, RelateBarcode equal to
            // the barcode and an empty SuiteID.
            DataTable item = relate.GetAllBarcodeByWebBarcodeNum("K1", "W1");
            DataRow row = Assert.Single(item.Rows.Cast<DataRow>());
            Assert.Equal("B1/1/B1/", row["Barcode"] + "/" + row["Quantity"] + "/" + row["RelateBarcode"] + "/" + row["SuiteID"]);

            // With platform 0, both W3 relations expand S1 into its two lines, 2 × 2 = 4 rows, and
            // each line carries the suite's quantity and price.
            DataTable suite = relate.GetAllBarcodeByWebBarcodeNum("K1", "W3", 0);
            Assert.Equal(new[] { "B1/2/50.00", "B1/2/50.00", "B2/1/80.00", "B2/1/80.00" },
                suite.Select("", "Barcode").Select(r => r["Barcode"] + "/" + r["Quantity"] + "/" + r["Price"]));

            // Passing listing number N4 for OS_DEWU limits the expansion to that one relation,
            // giving 2 rows.
            Assert.Equal(2, relate.GetAllBarcodeByWebBarcodeNum("K1", "W3", "N4", (int)KSEnumPlatform.OS_DEWU).Rows.Count);
            // For OS_AZEN the second argument is matched against the mapped suite ID. S1 finds
            // both relations (4 rows), while W3 finds none.
            Assert.Equal(4, relate.GetAllBarcodeByWebBarcodeNum("K1", "S1", (int)KSEnumPlatform.OS_AZEN).Rows.Count);
            Assert.Empty(relate.GetAllBarcodeByWebBarcodeNum("K1", "W3", (int)KSEnumPlatform.OS_AZEN).Rows);
        }

        [Fact]
        public void GetOnlineGoodsRelateByWebGoodsNumWebBarcodeNum_JoinsOnTheKey()
        {
            SeedRelations();
            // Only the first key matches a stored relation on channel, listing number and SKU
            // number; N9/W1 does not exist for K1.
            DataTable keys = Db.Table("KSCustomer_ID,WebGoodsNum,WebBarcodeNum,BarCode", new object[] { "K1", "N2", "W2", "B9" }, new object[] { "K1", "N9", "W1", "B1" });
            DataRow row = Assert.Single(relate.GetOnlineGoodsRelateByWebGoodsNumWebBarcodeNum(keys).Rows.Cast<DataRow>());
            // Barcode is the stored mapping, and BarCodeLoad repeats the BarCode given in the
            // input key.
            Assert.Equal("B2/B9", row["Barcode"] + "/" + row["BarCodeLoad"]);
        }
    }
}
