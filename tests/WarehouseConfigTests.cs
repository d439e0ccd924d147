using System.Data;
using System.Linq;
using Torvoza.Kingshop.Dal.Tests;
using Xunit;

namespace Torvoza.Kingshop.Dal.Tests
{
    public class WarehouseConfigTests
    {
        public WarehouseConfigTests()
        {
            Db.Reset();
            Db.Exec(@"INSERT INTO goods VALUES ('G1','Shirt',99,0,'B','C');
                INSERT INTO barcode VALUES ('B1','G1','01','0','M'),('B2','G1','01','0','L');
                INSERT INTO color VALUES ('01','Red');
                INSERT INTO ks2_customer VALUES ('K1','C1','shop1',0,20),('K2','C2','shop2',1,20);
                INSERT INTO ks2_retailchainwarehouse VALUES ('K1','W1','WN1','North'),('K2','W2','WN2','South');
                INSERT INTO ks2_multipointonlinegoods (kscustomer_id,onlinearea_id,barcode,webgoodsnum,webgoods_name,webbarcodenum)
                    VALUES ('K1','WN1','B1','G1','Shirt','B1'),('K2','WN2','B2','G1','Shirt','B2');
                INSERT INTO ks2_onlinewarehousegoodsconfig VALUES ('K1','B1','WN1','G1',1);");
        }

        [Fact]
        public void FindOnlineWarehouseGoodsConfig_ListsActiveChannelRowsWithSyncFlag()
        {
            var result = new KS2_OnlineWarehouseGoodsConfig().FindOnlineWarehouseGoodsConfig(Db.Condition("KSCustomer_ID", "K1", "isSynchronism", "1"));
            Assert.Equal(0, result.Code);
            DataTable dt = result.Result.Tables["OnlineWarehouseGoodsConfig"];
            DataRow row = Assert.Single(dt.Rows.Cast<DataRow>());
            Assert.Equal("B1", row["BarCode"]);
            Assert.Equal("Red", row["Color"]);
            Assert.Equal(1, (int)row["IsSynchronism"]);
            Assert.False((bool)row["Selected"]);
        }
    }
}
