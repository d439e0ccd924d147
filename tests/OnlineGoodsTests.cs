/*
 * Tests KS2_OnlineGoods on a freshly reset database with two goods, three barcodes and channels
 * K1, K2 and K3, whose last ks2_customer values are 20, 36 and 38. Most tests seed six listings
 * through SeedListings, call one save or lookup method, and read ks2_onlinegoods back through
 * Listed, which reduces each listing to SKU, quantity and status. Saves take the layout from
 * CreateOnlineGoodsTB, filled by Listings. The boolean second argument chooses between replacing
 * the listed channels' listings (true) and a partial save (false). Stock tests add SeedStock so
 * FindOnLineGoods has store, warehouse and occupancy rows to compute usable stock from.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Torvoza.Kingshop.Dal.Tests
{
    /// <summary>Listings of KS2_OnlineGoods: saving, looking up and finding them.</summary>
    public class OnlineGoodsTests
    {
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets its own instance and a
        /// database reset by the constructor.
        /// </summary>
        private readonly KS2_OnlineGoods goods = new KS2_OnlineGoods();

        /// <summary>
        /// B1 and B2 belong to G1 and B3 to G2, so goods filters on G1 or G2 reach listings through
        /// this barcode mapping.
        /// </summary>
        public OnlineGoodsTests()
        {
            Db.Reset();
            Db.Exec(@"INSERT INTO goods VALUES ('G1','Shirt',99,0,'B','C'),('G2','Coat',199,0,'B','C');
                INSERT INTO barcode VALUES ('B1','G1','01','0','M'),('B2','G1','01','0','L'),('B3','G2','01','0','M');
                INSERT INTO color VALUES ('01','Red');
                INSERT INTO goodssize VALUES ('G1',1,'M'),('G1',2,'L'),('G2',1,'M');
                INSERT INTO ks2_customer VALUES ('K1','C1','shop1',0,20),('K2','C2','shop2',0,36),('K3','C3','shop3',0,38);");
        }

        /// <summary>
        /// Each row holds channel, listing number, SKU number, barcode, quantity and an optional
        /// status that defaults to instock; an array shorter than five throws. Auto on-sale, the
        /// distribution flag and Long are fixed, so saves always see complete rows.
        /// </summary>
        private DataTable Listings(params object[][] rows)
        {
            DataTable dt = goods.CreateOnlineGoodsTB();
            foreach (object[] r in rows)
            {
                DataRow dr = dt.NewRow();
                dr["KSCustomer_ID"] = r[0];
                dr["WebGoodsNum"] = r[1];
                dr["WebBarcodeNum"] = r[2];
                dr["Barcode"] = r[3];
                dr["WebQuantity"] = r[4];
                dr["GoodsStatus"] = r.Length > 5 ? r[5] : "instock";
                dr["CanAutoOnSale"] = 1;
                dr["IsFenxiao"] = 0;
                dr["Long"] = "0";
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// K1 has W1 and W2 under N1 (quantities 3 and 4, last synced 7 and 8) and W3 under N2,
        /// which is on sale and has isfenxiao 1. K2 and K3 reuse the same keys, so channel
        /// isolation shows in the assertions.
        /// </summary>
        private static void SeedListings() => Db.Exec(@"INSERT INTO ks2_onlinegoods
            (kscustomer_id,webgoodsnum,webbarcodenum,barcode,webquantity,goodsstatus,canautoonsale,isfenxiao,lastsyncquantity,webgoods_name,webgoods_no)
            VALUES ('K1','N1','W1','B1',3,'instock',1,0,7,'shirt','SH'),('K1','N1','W2','B2',4,'instock',1,0,8,'shirt','SH'),
                   ('K1','N2','W3','B3',5,'onsale',1,1,9,'coat','CO'),('K2','N1','W1','B1',6,'instock',1,0,1,'shirt','SH'),
                   ('K3','N1','W1','B1',2,'onsale',1,0,1,'shirt','SH'),('K3','N3','W3','B3',2,'onsale',1,0,1,'coat','CO')");

        /// <summary>
        /// Formats one channel's listings as "SKU:quantity:status", sorted and comma-joined, with a
        /// null quantity shown as 0; K1 right after seeding gives
        /// "W1:3:instock,W2:4:instock,W3:5:onsale".
        /// </summary>
        private static string Listed(string customer) => string.Join(",", Db.Query(
            "SELECT webbarcodenum || ':' || coalesce(webquantity, 0) || ':' || goodsstatus FROM ks2_onlinegoods WHERE kscustomer_id = '" + customer + "' ORDER BY 1")
            .Rows.Cast<DataRow>().Select(r => r[0]));

        [Fact]
        public void CreateOnlineGoodsTB_HasTheProbedOptionalColumns()
        {
            DataTable dt = goods.CreateOnlineGoodsTB();
            Assert.Equal("KS2_OnlineGoods", dt.TableName);
            Assert.Empty(dt.Rows);
            foreach (string column in new[] { "LastSyncQuantity", "Properties", "biddingNo", "WebEditStatus", "Long" })
                Assert.True(dt.Columns.Contains(column), column);
        }

        [Fact]
        public void SaveOnLineGoods_ReplacesChannelListingsAndKeepsLastSync()
        {
            SeedListings();
            // A full save for K1 updates W1 to 10 and adds W5; W2 and W3, absent from the input,
            // are removed.
            Assert.True(goods.SaveOnLineGoods(Listings(new object[] { "K1", "N1", "W1", "B1", 10 }, new object[] { "K1", "N5", "W5", "B2", 1 }), true));
            Assert.Equal("W1:10:instock,W5:1:instock", Listed("K1"));
            // LastSyncQuantity survives the replace for W1 (7), while the new W5 starts at -1.
            Assert.Equal(new object[] { 7, -1 }, Db.Query("SELECT lastsyncquantity FROM ks2_onlinegoods WHERE kscustomer_id = 'K1' ORDER BY webbarcodenum").Rows.Cast<DataRow>().Select(r => r[0]));
            // K2 also lists N1/W1 but sends no rows here, so its listing keeps quantity 6.
            Assert.Equal("W1:6:instock", Listed("K2"));
            Assert.Equal("0", Db.Scalar("SELECT long FROM ks2_onlinegoods WHERE kscustomer_id = 'K1' AND webbarcodenum = 'W1'"));
        }

        [Fact]
        public void SaveOnLineGoods_PartialSaveByPlatform()
        {
            SeedListings();
            // In this partial save W1 takes 10, W3 with status delete is removed, and W2, not in
            // the input, stays.
            goods.SaveOnLineGoods(Listings(new object[] { "K1", "N1", "W1", "B1", 10 }, new object[] { "K1", "N2", "W3", "B3", 0, "delete" }), false);
            Assert.Equal("W1:10:instock,W2:4:instock", Listed("K1"));

            // Platform 36 replaces every SKU of a listing number.
            Db.Exec("INSERT INTO ks2_onlinegoods (kscustomer_id,webgoodsnum,webbarcodenum,barcode) VALUES ('K2','N1','W2','B2')");
            // K2's input holds only W1 of N1, so W2 under the same listing number is removed.
            goods.SaveOnLineGoods(Listings(new object[] { "K2", "N1", "W1", "B1", 9 }), false);
            Assert.Equal("W1:9:instock", Listed("K2"));

            // Platform 38 puts the channel's other listings in stock.
            goods.SaveOnLineGoods(Listings(new object[] { "K3", "N1", "W1", "B1", 4, "onsale" }), false);
            // W1 takes the input quantity and status, while W3 of listing N3 keeps quantity 2 but
            // changes to instock.
            Assert.Equal("W1:4:onsale,W3:2:instock", Listed("K3"));
        }

        [Fact]
        public void SaveOnLineGoods_PrunesPlatform20RelationsAndLogsThem()
        {
            SeedListings();
            // The relations cover a SKU the save keeps (W1), one it drops (W2), a row whose SKU
            // number equals its listing number (N2), one with an empty SKU number, and one on K2.
            Db.Exec(@"INSERT INTO ks2_onlinegoodsrelate (kscustomer_id,webgoodsnum,webbarcodenum,skuouterid,barcode)
                VALUES ('K1','N1','W1','o1','B1'),('K1','N1','W2','o2','B2'),('K1','N2','N2','o3','B3'),('K1','N4','','o4','B3'),('K2','N1','W9','o5','B1')");
            // After the full save for K1 and K2, only K1's W2 relation is deleted; the others,
            // including K2's W9, remain.
            goods.SaveOnLineGoods(Listings(new object[] { "K1", "N1", "W1", "B1", 10 }, new object[] { "K2", "N1", "W1", "B1", 1 }), true);
            Assert.Equal(new[] { "K1/W1", "K1/N2", "K1/", "K2/W9" }.OrderBy(s => s),
                Db.Query("SELECT kscustomer_id || '/' || webbarcodenum FROM ks2_onlinegoodsrelate").Rows.Cast<DataRow>().Select(r => (string)r[0]).OrderBy(s => s));
            // The header is billed to K1 under the module shown, and its detail records the
            // removed W2 relation in the same key:value format as the relation tests' deletion
            // log.
            Assert.Equal("K1/手动同步库存", Db.Scalar("SELECT billno || '/' || module FROM logdata"));
            Assert.Equal("WebGoodsNum:N1,WebBarcodeNum:W2,SkuOuterID:o2,Barcode:B2", Db.Scalar("SELECT oldvalue FROM logdatadetail"));
        }

        [Fact]
        public void SaveOnLineGoods_StoresTimeLimitedStocks()
        {
            // An existing 24-hour entry for K1 W1 with last sync 5 and step stock 1.
            Db.Exec("INSERT INTO ks2_onlinegoodstimestocks VALUES ('K1','B1','N1','W1',24,'old',1,5,1)");
            DataTable dt = Listings(new object[] { "K1", "N1", "W1", "B1", 10 }, new object[] { "K1", "N1", "W2", "B2", 3 });
            // The extra multiTimeStocksData column carries a JSON array of time-limited stock
            // entries for W1; W2 leaves it empty.
            dt.Columns.Add("multiTimeStocksData");
            dt.Rows[0]["multiTimeStocksData"] = "[{\"TimeEffect\":24,\"TimeDesc\":\"1 day\",\"StepStockQuantity\":6},{\"TimeEffect\":48,\"TimeDesc\":\"2 days\",\"StepStockQuantity\":2}]";
            goods.SaveOnLineGoods(dt, true);
            // The 24-hour entry takes the new description and web quantity 6 but keeps last sync 5
            // and step stock 1; the new 48-hour entry starts with last sync -1.
            Assert.Equal(new[] { "24.00/1 day/6/5/1", "48.00/2 days/2/-1/2" }, Db.Query(
                "SELECT timeeffect || '/' || timedesc || '/' || webstepstockquantity || '/' || lastsyncstepstockquantity || '/' || stepstockquantity FROM ks2_onlinegoodstimestocks ORDER BY timeeffect")
                .Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // The listings themselves are saved along with the time-limited stock.
            Assert.Equal("W1:10:instock,W2:3:instock", Listed("K1"));
        }

        [Fact]
        public void SaveOnlineGoodsByUpdateWebQuantityOption_KeepsStoredQuantityWhenTheOptionIsOn()
        {
            SeedListings();
            // Without the option, the save writes the input quantity 10.
            goods.SaveOnlineGoodsByUpdateWebQuantityOption("K1", Listings(new object[] { "K1", "N1", "W1", "B1", 10 }), true);
            Assert.Equal("W1:10:instock", Listed("K1"));

            // With KS2_StockSyncBaseOfflineInventory set to 1 for K1, W1 keeps its stored 10
            // instead of taking 20, while the new W9 is inserted with its input quantity 2.
            Db.Exec("INSERT INTO ks2_options VALUES ('K1','KS2_StockSyncBaseOfflineInventory','1')");
            goods.SaveOnlineGoodsByUpdateWebQuantityOption("K1", Listings(new object[] { "K1", "N1", "W1", "B1", 20 }, new object[] { "K1", "N9", "W9", "B3", 2 }), true);
            Assert.Equal("W1:10:instock,W9:2:instock", Listed("K1"));
        }

        [Fact]
        public void SaveOnLineGoods2_SavesWithFreezeQuantity()
        {
            SeedListings();
            DataTable dt = Listings(new object[] { "K1", "N1", "W1", "B1", 10 });
            // WebFreezeQty is already part of CreateOnlineGoodsTB's layout, so no column is added
            // here.
            dt.Rows[0]["WebFreezeQty"] = 2;
            // In this partial save only W1 changes; W2 and W3 stay as seeded.
            Assert.True(goods.SaveOnLineGoods2(dt, false));
            Assert.Equal("W1:10:instock,W2:4:instock,W3:5:onsale", Listed("K1"));
            // The freeze quantity 2 is stored, and last sync keeps its seeded 7.
            Assert.Equal("2/7", Db.Scalar("SELECT webfreezeqty || '/' || lastsyncquantity FROM ks2_onlinegoods WHERE webbarcodenum = 'W1' AND kscustomer_id = 'K1'"));
            // With true the save replaces K1's listings, leaving only W1.
            goods.SaveOnLineGoods2(Listings(new object[] { "K1", "N1", "W1", "B1", 1 }), true);
            Assert.Equal("W1:1:instock", Listed("K1"));
        }

        [Fact]
        public void GetWebGoodsNumByBarcode_SumsInStockListingsLeavingOutNoAutoStockGoods()
        {
            SeedListings();
            // B1 and B2 return their K1 listings under N1 with quantities 3 and 4. B3's only K1
            // listing, W3, is on sale and flagged as distribution, and it gives no row.
            DataTable result = goods.GetWebGoodsNumByBarcode(Db.Table("Barcode,KSCustomer_ID", new object[] { "B1", "K1" }, new object[] { "B2", "K1" }, new object[] { "B3", "K1" }));
            Assert.Equal(new[] { "N1/B1/3", "N1/B2/4" }, result.Select("", "Barcode").Select(r => r["WebGoodsNum"] + "/" + r["Barcode"] + "/" + r["WebQuantity"]));

            // Marking goods G1 as no-auto-stock for K2 removes B1 from K2's results, while K1
            // still finds its B1 listing.
            Db.Exec("INSERT INTO ks2_noautostockgoods VALUES ('K2','G1')");
            Assert.Empty(goods.GetWebGoodsNumByBarcode(Db.Table("Barcode", new object[] { "B1" }), "K2").Rows);
            Assert.Single(goods.GetWebGoodsNumByBarcode(Db.Table("Barcode", new object[] { "B1" }), "K1").Rows);
            // With no channel argument and no KSCustomer_ID column, the lookup returns nothing.
            Assert.Empty(goods.GetWebGoodsNumByBarcode(Db.Table("Barcode", new object[] { "B1" })).Rows);
        }

        [Fact]
        public void GetWebBarcodeNumByBarcode_GroupsBySku()
        {
            SeedListings();
            // B2's K1 listing comes back as one SKU row: W2 under N1 with quantity 4.
            DataRow row = Assert.Single(goods.GetWebBarcodeNumByBarcode(Db.Table("Barcode,KSCustomer_ID", new object[] { "B2", "K1" })).Rows.Cast<DataRow>());
            Assert.Equal("W2/N1/4", row["WebBarcodeNum"] + "/" + row["WebGoodsNum"] + "/" + row["WebQuantity"]);
        }

        [Fact]
        public void GetAllWebGoodsNumByBarcode_AllOrListedBarcodesLeavingOutFenxiao()
        {
            SeedListings();
            // With null, all K1 barcodes count: N1 sums W1 and W2 to 3 + 4 = 7, and N2, whose only
            // SKU is the distribution listing W3, does not appear. Passing B1 alone gives 3.
            Assert.Equal("N1/7", string.Join(",", goods.GetAllWebGoodsNumByBarcode("K1", null).Rows.Cast<DataRow>().Select(r => r["WebGoodsNum"] + "/" + r["WebQuantity"])));
            Assert.Equal("N1/3", string.Join(",", goods.GetAllWebGoodsNumByBarcode("K1", Db.Table("Barcode", new object[] { "B1" })).Rows.Cast<DataRow>().Select(r => r["WebGoodsNum"] + "/" + r["WebQuantity"])));
        }

        [Fact]
        public void GetAllWebBarcodeNumByBarcode_SumsPerSku()
        {
            SeedListings();
            // Null barcodes give K1's W1 and W2 with their own quantities and leave W3 out; a B2
            // table narrows the result to W2.
            Assert.Equal(new[] { "W1/3", "W2/4" }, goods.GetAllWebBarcodeNumByBarcode(null, "K1").Select("", "WebBarcodeNum").Select(r => r["WebBarcodeNum"] + "/" + r["WebQuantity"]));
            Assert.Single(goods.GetAllWebBarcodeNumByBarcode(Db.Table("Barcode", new object[] { "B2" }), "K1").Rows);
        }

        [Fact]
        public void GetFenxiaoNumIdByBarcode_GivesDistributionListings()
        {
            SeedListings();
            // Of B3 and B1, only B3's K1 listing is flagged as distribution, so one row comes back
            // with its listing number under NumId.
            DataRow row = Assert.Single(goods.GetFenxiaoNumIdByBarcode("K1", Db.Table("Barcode", new object[] { "B3" }, new object[] { "B1" })).Rows.Cast<DataRow>());
            Assert.Equal("N2", row["NumId"]);
        }

        /// <summary>
        /// Rights give u1 customer C1 and give admin a separate entry. ks2_stock links K1 to store
        /// C1 and warehouse WH1, with 0.5 in WH1's last column. Occupancy is recorded for K1 and
        /// for K9, a channel with no listings.
        /// </summary>
        private static void SeedStock() => Db.Exec(@"
            INSERT INTO usercustomerright VALUES ('u1','C1'),('admin','全部');
            INSERT INTO ks2_stock VALUES ('K1','C1',1,NULL),('K1','WH1',2,0.5);
            INSERT INTO stock (customer_id,goods_no,colorid,long,s1,s2) VALUES ('C1','G1','01','0',3,0);
            INSERT INTO warehousestock (warehouse_no,goods_no,colorid,long,s1,s2) VALUES ('WH1','G1','01','0',10,4),('WH1','G2','01','0',8,0);
            INSERT INTO occupy (kscustomer_id,warehouse_no,goods_no,colorid,long,s1) VALUES ('K1','WH1','G1','01','0',2),('K9','WH1','G1','01','0',4);");

        [Fact]
        public void FindOnLineGoods_GivesUsableStockPerListing()
        {
            SeedListings();
            SeedStock();
            // u1 is limited by its right to C1. The expected K1 figures agree with 3 from C1 plus
            // half of WH1's stock after K1's occupancy: B1 is 3 + (10 − 2) × 0.5 = 7, B2 is 4 ×
            // 0.5 = 2, and B3 is 8 × 0.5 = 4.
            DataTable dt = goods.FindOnLineGoods(Db.Condition("KSCustomer_ID", "K1", "userNo", "u1"), null).Tables["KS2_OnlineGoods"];
            Assert.Equal(new[] { "B1/7.0/True/在库", "B2/2.0/True/在库", "B3/4.0/True/在售" },
                dt.Select("", "Barcode").Select(r => r["Barcode"] + "/" + Convert.ToDecimal(r["ActualUsableStockNum"]).ToString("0.0") + "/" + r["IsSyncStock"] + "/" + r["GoodsStatusCN"]));

            // admin sees both channels; K2 has no ks2_stock rows of its own, yet its B1 listing
            // shows the same 7.
            DataTable two = goods.FindOnLineGoods(Db.Condition("KSCustomer_ID", "K1,K2", "userNo", "admin"), null).Tables[0];
            Assert.Equal(new[] { "K1/B1/7", "K1/B2/2", "K1/B3/4", "K2/B1/7" },
                two.Select("", "KSCustomer_ID, Barcode").Select(r => string.Format("{0}/{1}/{2:0}", r["KSCustomer_ID"], r["Barcode"], r["ActualUsableStockNum"])));
        }

        [Fact]
        public void FindOnLineGoods_RightsGoodsFilterAndOutOfSyncGoods()
        {
            SeedListings();
            SeedStock();
            Db.Exec("INSERT INTO ks2_outofsyncgoods VALUES ('K1','B3')");
            // A user with no rights row gets no listings.
            Assert.Empty(goods.FindOnLineGoods(Db.Condition("KSCustomer_ID", "K1", "userNo", "nobody"), null).Tables[0].Rows);

            DataTable all = goods.FindOnLineGoods(Db.Condition("KSCustomer_ID", "K1", "userNo", "admin"), null).Tables[0];
            // Listing B3 in ks2_outofsyncgoods marks it as not synced and leaves its usable stock
            // null.
            DataRow coat = all.Select("Barcode = 'B3'")[0];
            Assert.False((bool)coat["IsSyncStock"]);
            Assert.Equal(DBNull.Value, coat["ActualUsableStockNum"]);

            var dsGoods = new DataSet();
            dsGoods.Tables.Add(Db.Table("Goods_No", new object[] { "G2" }));
            // A goods table holding G2 narrows the result to its barcode B3, which comes back with
            // usable stock 4.
            DataRow row = Assert.Single(goods.FindOnLineGoods(Db.Condition("KSCustomer_ID", "K1", "userNo", "admin"), dsGoods).Tables[0].Rows.Cast<DataRow>());
            Assert.Equal(4m, Convert.ToDecimal(row["ActualUsableStockNum"]));
        }

        [Fact]
        public void UpdateGoodsStatusByWebGoodsNum_SetsEverySkuOfTheListing()
        {
            SeedListings();
            // Every SKU under N1 for K1 becomes onsale; W3 under N2 was already onsale, and K2's
            // N1 listing keeps its status.
            Assert.True(goods.UpdateGoodsStatusByWebGoodsNum("N1", "K1", "onsale"));
            Assert.Equal("W1:3:onsale,W2:4:onsale,W3:5:onsale", Listed("K1"));
            Assert.Equal("W1:6:instock", Listed("K2"));
        }

        [Fact]
        public void SaveOnLineGoods1688_ReplacesCorrespondenceAndUpdatesQuantities()
        {
            SeedListings();
            // This old correspondence row for K1 is replaced by the saved one.
            Db.Exec("INSERT INTO ks2_barcodecorresponding (kscustomer_id, barcode) VALUES ('K1','OLD')");
            // WebQuantity arrives as the string "30" and is stored as 30 on the matching listing;
            // the other K1 listings keep their values.
            DataTable dt = Db.Table("KSCustomer_ID,WebGoods_No,WebGoodsNum,WebGoods_Name,BarCode,WebBarCodeNum,WebQuantity", new object[] { "K1", "SH", "N1", "shirt", "B1", "W1", "30" });
            Assert.True(goods.SaveOnLineGoods1688(dt));
            Assert.Equal("B1/W1", Db.Scalar("SELECT barcode || '/' || webbarcodenum FROM ks2_barcodecorresponding"));
            Assert.Equal("W1:30:instock,W2:4:instock,W3:5:onsale", Listed("K1"));
        }

        [Fact]
        public void FindOnLineGoods1688_FindsCorrespondenceWithGoods()
        {
            Db.Exec("INSERT INTO ks2_barcodecorresponding (kscustomer_id, barcode, webgoods_name) VALUES ('K1','B1','shirt'),('K1','B3','coat'),('K2','B1','shirt')");
            // Results come in a table named KS2_OnlineGoods1688 that holds K1's two
            // correspondences and leaves out K2's.
            DataTable dt = goods.FindOnLineGoods1688(Db.Condition("KSCustomer_ID", "K1"), null).Tables["KS2_OnlineGoods1688"];
            Assert.Equal(2, dt.Rows.Count);
            var dsGoods = new DataSet();
            dsGoods.Tables.Add(Db.Table("Goods_No", new object[] { "G2" }));
            // Filtering by the name coat and goods G2 leaves B3, and UnitPrice comes from G2's
            // price of 199.
            DataRow row = Assert.Single(goods.FindOnLineGoods1688(Db.Condition("KSCustomer_ID", "K1", "WebGoods_Name", "coat"), dsGoods).Tables[0].Rows.Cast<DataRow>());
            Assert.Equal(199m, row["UnitPrice"]);
        }

        [Fact]
        public void GetOnLineGoods_GivesTheChannelsListings()
        {
            SeedListings();
            DataTable dt = goods.GetOnLineGoods("K1");
            Assert.Equal(new[] { "W1", "W2", "W3" }, dt.Select("", "WebBarcodeNum").Select(r => (string)r["WebBarcodeNum"]));
            // The column set and its order are fixed: barcode, SKU number, listing number, name,
            // listing code and channel.
            Assert.Equal("Barcode,WebBarcodeNum,WebGoodsNum,WebGoods_Name,WebGoods_No,KSCustomer_ID", string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        }
    }
}
