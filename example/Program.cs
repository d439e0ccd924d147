/*
 * Resets one demo channel and one goods record with two barcodes, then fills the table shape that
 * KS2_OnlineGoods supplies with two listing rows and passes them to SaveOnLineGoods. It then
 * prints what GetOnLineGoods returns for the channel and what GetWebGoodsNumByBarcode returns for
 * the two barcodes. The seed batch has to run first so that the channel, goods and barcodes the
 * listings name already exist.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.NewDal;

// Saves a few online listings of one channel, reads them back and prints them.
Database db = DatabaseService.NewDatabase();
// One batch handles all three tables, and each parameter is used by several statements. The
// DELETEs come before the INSERTs so that a rerun does not collide with rows left by an earlier
// run.
using (DbCommand cmd = db.GetSqlStringCommand(@"
    DELETE KS2_Customer WHERE KSCustomer_ID = @KSCustomer_ID
    DELETE BarCode WHERE Goods_No = @Goods_No
    DELETE Goods WHERE Goods_No = @Goods_No
    INSERT INTO KS2_Customer(KSCustomer_ID, Customer_ID, SellerNo, Status, PlatformID) VALUES (@KSCustomer_ID, 'C-DEMO', 'Demo shop', 0, 20)
    INSERT INTO Goods(Goods_No, Goods_Name, UnitPrice, ShutOut) VALUES (@Goods_No, 'Demo shirt', 99, 0)
    INSERT INTO BarCode(BarCode, Goods_No, ColorID, Long, Size) VALUES ('DEMO-M', @Goods_No, '01', '0', 'M'), ('DEMO-L', @Goods_No, '01', '0', 'L')"))
{
    // The names are given without '@'; Database.AddInParameter matches them either way.
    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, "DEMO");
    db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "G-DEMO");
    db.ExecuteNonQuery(cmd);
}

var onlineGoods = new KS2_OnlineGoods();
DataTable listings = onlineGoods.CreateOnlineGoodsTB();
// Each tuple becomes one row of the same listing ITEM-1, and each row points at one barcode seeded
// above.
foreach (var (sku, barcode, quantity) in new[] { ("SKU-M", "DEMO-M", 5), ("SKU-L", "DEMO-L", 3) })
{
    DataRow row = listings.NewRow();
    row["KSCustomer_ID"] = "DEMO";
    row["WebGoodsNum"] = "ITEM-1";
    row["WebBarcodeNum"] = sku;
    row["Barcode"] = barcode;
    row["WebGoods_Name"] = "Demo shirt";
    row["WebQuantity"] = quantity;
    row["GoodsStatus"] = "instock";
    row["CanAutoOnSale"] = 1;
    listings.Rows.Add(row);
}
onlineGoods.SaveOnLineGoods(listings, true);

Console.WriteLine("Saved listings of channel DEMO:");
foreach (DataRow row in onlineGoods.GetOnLineGoods("DEMO").Rows)
    Console.WriteLine($"  {row["WebGoodsNum"]} / {row["WebBarcodeNum"]}  barcode {row["Barcode"]}  {row["WebGoods_Name"]}");

// A one-column table holds the barcodes to look up for channel DEMO.
DataTable barcodes = new DataTable();
barcodes.Columns.Add("Barcode");
barcodes.Rows.Add("DEMO-M");
barcodes.Rows.Add("DEMO-L");
Console.WriteLine("Summed quantities on sale, by listing and barcode:");
foreach (DataRow row in onlineGoods.GetWebGoodsNumByBarcode(barcodes, "DEMO").Rows)
    Console.WriteLine($"  {row["WebGoodsNum"]}  barcode {row["Barcode"]}  quantity {row["WebQuantity"]}");
