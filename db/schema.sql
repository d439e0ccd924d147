-- The online-shop module's tables, views and stored procedures, as PostgreSQL runs them.
-- Codes and ids are varchar, flags that T-SQL keeps as bit are int, prices and quantities with
-- fractions are numeric. Names fold to lower case, as the stand-in writes them.

-- Goods master data
CREATE TABLE Goods (Goods_No varchar(50) PRIMARY KEY, Goods_Name varchar(200), UnitPrice numeric(18,2),
    ShutOut int, Brand varchar(50), Category varchar(50));
CREATE TABLE BarCode (BarCode varchar(50) PRIMARY KEY, Goods_No varchar(50), ColorID varchar(20), Long varchar(20), Size varchar(20));
CREATE TABLE Color (ColorID varchar(20) PRIMARY KEY, Color varchar(50));
-- The size code that size column S<SizeIndex> stands for, per goods.
CREATE TABLE GoodsSize (Goods_No varchar(50), SizeIndex int, Size varchar(20), PRIMARY KEY (Goods_No, SizeIndex));
CREATE TABLE DictBrand (Brand varchar(50) PRIMARY KEY, BrandCode varchar(50));
CREATE TABLE DictCategory (Category varchar(50) PRIMARY KEY, CategoryCode varchar(50));
CREATE VIEW vGoodsColor AS
    SELECT DISTINCT b.Goods_No, b.ColorID, c.Color FROM BarCode b JOIN Color c ON c.ColorID = b.ColorID;
CREATE VIEW vGoodsColorLong AS
    SELECT DISTINCT Goods_No, ColorID, Long FROM BarCode;

-- Stock by size column: store (customer) stock, warehouse stock, and what orders hold.
CREATE TABLE Stock (Customer_ID varchar(50), Goods_No varchar(50), ColorID varchar(20), Long varchar(20),
    S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);
CREATE TABLE WarehouseStock (Warehouse_No varchar(50), Goods_No varchar(50), ColorID varchar(20), Long varchar(20),
    S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);
CREATE TABLE Occupy (KSCustomer_ID varchar(50), Warehouse_No varchar(50), Goods_No varchar(50), ColorID varchar(20), Long varchar(20),
    S1 int, S2 int, S3 int, S4 int, S5 int, S6 int, S7 int, S8 int, S9 int, S10 int);

-- Users' rights on ERP customers; Customer_ID '全部' grants all.
CREATE TABLE UserCustomerRight (UserNo varchar(50), Customer_ID varchar(50));
-- System settings (Key 'Version').
CREATE TABLE KS2_SystemOptions ("key" varchar(50) PRIMARY KEY, "data" varchar(200));

-- Channels
CREATE TABLE KS2_Customer (KSCustomer_ID varchar(50) PRIMARY KEY, Customer_ID varchar(50), SellerNo varchar(100),
    Status int, PlatformID int);
CREATE TABLE KS2_Options (KSCustomer_ID varchar(50), "key" varchar(100), "data" varchar(200));
CREATE TABLE KS2_Stock (KSCustomer_ID varchar(50), StockID varchar(50), "type" int, "percent" numeric(9,4));
CREATE TABLE KS2_RetailChainWarehouse (KSCustomer_ID varchar(50), WarehouseID varchar(50), WarehouseNo varchar(50), WarehouseName varchar(100));
CREATE TABLE KS2_OutOfSyncGoods (KSCustomer_ID varchar(50), Barcode varchar(50));
CREATE TABLE KS2_NoAutoStockGoods (KSCustomer_ID varchar(50), Goods_No varchar(50));

-- Listings
CREATE TABLE KS2_OnlineGoods (KSCustomer_ID varchar(50), Barcode varchar(50), WebGoods_No varchar(100), WebGoods_Name varchar(200),
    Heavy numeric(18,3), WebGoodsNum varchar(100), WebBarcodeNum varchar(100), WebQuantity int, GoodsStatus varchar(20),
    CanAutoOnSale int, Price numeric(18,2), ListTime timestamp, IsFenxiao int, WebFreezeQty int, IsGongxiao int,
    WebOrderOccucyQuantity int, WebActivityOccucyQuantity int, LastSyncQuantity int, SkuType varchar(50), UpdateTime timestamp,
    Properties varchar(1000), biddingNo varchar(100), biddingType varchar(50), Goods_no varchar(50), ColorID varchar(20),
    Long varchar(20), Size varchar(20), WebStatus varchar(50), WebEditStatus varchar(50));
CREATE TABLE KS2_OnlineGoodsTimeStocks (KSCustomer_ID varchar(50), Barcode varchar(50), WebGoodsNum varchar(100), WebBarcodeNum varchar(100),
    TimeEffect numeric(18,2), TimeDesc varchar(100), WebStepStockQuantity int, LastSyncStepStockQuantity int, StepStockQuantity int);
CREATE TABLE KS2_OnlineGoodsRelate (KSCustomer_ID varchar(50), SkuOuterID varchar(100), WebGoods_No varchar(100), WebGoods_Name varchar(200),
    WebColorID varchar(100), WebSize varchar(100), SkuProperties varchar(500), Heavy numeric(18,3), WebGoodsNum varchar(100),
    WebBarcodeNum varchar(100), WebQuantity int, GoodsStatus varchar(20), CanAutoOnSale int, Price numeric(18,2), ListTime timestamp,
    IsFenxiao int, Barcode varchar(50), RelateType varchar(20),
    carousel_gallery_list varchar(4000), cat_id varchar(50), cost_template_id varchar(50), country_id varchar(50),
    detail_gallery_list varchar(4000), goods_desc varchar(4000), goods_type int, is_folt int, is_pre_sale int, is_refundable int,
    market_price numeric(18,2), second_hand int, shipment_limit_second int, limit_quantity int, multi_price numeric(18,2),
    spec_id_list varchar(1000), thumb_url varchar(1000), weight numeric(18,3), WebStatus varchar(50), WebEditStatus varchar(50));
CREATE TABLE KS2_Suite (SuiteID varchar(50) PRIMARY KEY, SuiteName varchar(200));
CREATE TABLE KS2_SuiteGoods (SuiteID varchar(50), Barcode varchar(50), Amount numeric(18,2), Quantity int);
CREATE TABLE KS2_BarCodeCorresponding (ID int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, KSCustomer_ID varchar(50),
    WebGoods_No varchar(100), WebGoodsNum varchar(100), WebGoods_Name varchar(200), BarCode varchar(50), WebBarCodeNum varchar(100),
    Goods_no varchar(50));
CREATE TABLE KS2_O2oOnlineGoods (O2oCustomerID varchar(50), Barcode varchar(50), WebGoods_No varchar(100), WebGoods_Name varchar(200),
    Heavy numeric(18,3), WebGoodsNum varchar(100), WebBarcodeNum varchar(100), WebQuantity int, GoodsStatus varchar(20),
    CanAutoOnSale int, Price numeric(18,2), ListTime timestamp);
CREATE TABLE KS2_MultiPointOnlineGoods (KSCustomer_ID varchar(50), OnlineArea_ID varchar(50), Barcode varchar(50), WebGoods_No varchar(100),
    WebGoods_Name varchar(200), Heavy numeric(18,3), WebGoodsNum varchar(100), WebBarcodeNum varchar(100), WebQuantity int,
    GoodsStatus varchar(20), CanAutoOnSale int, Price numeric(18,2), ListTime timestamp, IsFenxiao int, IsGongxiao int,
    Properties varchar(1000), LastSyncQuantity int);
CREATE TABLE KS2_OnlineWarehouseGoodsConfig (KSCustomer_ID varchar(50), WebBarcodeNum varchar(100), WarehouseID varchar(50),
    WebGoodsNum varchar(100), IsSynchronism int);

-- Upload of goods information to a channel
CREATE TABLE KS2_GoodsInfoUpload (KSCustomer_ID varchar(50), BarCode varchar(50), LastUpdateTime timestamp);
CREATE TABLE KS2_GoodsInfoUploadLog (KSCustomer_ID varchar(50), BarCode varchar(50), Goods_No varchar(50), Goods_name varchar(200),
    Brand varchar(50), Category varchar(50), ColorID varchar(20), Color varchar(50), Long varchar(20), Size varchar(20),
    UnitPrice numeric(18,2), IsSucceed int, LastUpdateTime timestamp, Message varchar(1000));
CREATE TABLE KS2_GoodsInfoUploadSetting (KSCustomer_ID varchar(50), SyncSelect int, SyncName varchar(100), FieldName varchar(100),
    IsMust int, SortIndex int);
CREATE TABLE KS2_GoodsInfoUploadBase (PlatformID int, SyncName varchar(100), FieldName varchar(100), IsMust int, SortIndex int);

-- The AiShang mall catalogue
CREATE TABLE android_mall_product (ID varchar(50) PRIMARY KEY, Goods_no varchar(50), Goods_name varchar(200), IsDelete int);
CREATE TABLE android_mall_on_sale (ID varchar(50) PRIMARY KEY, ProductID varchar(50), salePrice numeric(18,2));
CREATE TABLE android_mall_product_stock (ProductID varchar(50), colorid varchar(20), size varchar(20));

-- Operation log: one header, its detail rows linked by LogID.
CREATE TABLE LogData (LogID varchar(50) PRIMARY KEY, LogTypeID int, UserNo varchar(50), FileName varchar(200), Source varchar(100),
    Module varchar(100), Action varchar(100), BillNo varchar(100));
CREATE TABLE LogDataDetail (LogID varchar(50) REFERENCES LogData(LogID), TableName varchar(100), BillNo varchar(100),
    ItemName varchar(100), OldValue varchar(4000), NewValue varchar(4000));

-- The size columns s1..sn of a table, as "prefix.s1 op, ...".
CREATE FUNCTION size_columns(tablename text, template text) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT string_agg(format(template, column_name), ', ' ORDER BY substring(column_name FROM 2)::int)
    FROM information_schema.columns WHERE table_name = tablename AND column_name ~ '^s[0-9]+$'
$$;

-- DataTable gets each listed customer's (Customer: Customer_ID, Percent) store stock of the goods
-- in GoodsTable (Goods_No), times Percent.
CREATE PROCEDURE p_ReCalcStockByCustomer(DataTable varchar, GoodsTable varchar, Customer varchar)
LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('CREATE TEMP TABLE %I AS SELECT s.customer_id, s.goods_no, s.colorid, s.long, %s FROM stock s'
        || ' JOIN %I c ON c.customer_id = s.customer_id WHERE EXISTS (SELECT 1 FROM %I g WHERE g.goods_no = s.goods_no)',
        lower(DataTable), size_columns('stock', 's.%1$I * c."percent" AS %1$I'), lower(Customer), lower(GoodsTable));
END $$;

-- DataTable gets the usable stock of each warehouse (WarehouseTable: Warehouse_No, Percent, or the
-- one Warehouse_No) for the goods (GoodsTable or Goods_No): warehouse stock less what Occupy holds
-- for the channels in KSCustomer_ID (a comma list), times Percent; IsTotal sums all warehouses.
CREATE PROCEDURE p_GetUsableStock(Warehouse_No varchar, WarehouseTable varchar, Goods_No varchar, GoodsTable varchar,
    DataTable varchar, IsTotal int DEFAULT 0, KSCustomer_ID varchar DEFAULT '')
LANGUAGE plpgsql AS $$
DECLARE
    warehouses text := CASE WHEN COALESCE(Warehouse_No, '') <> '' THEN format('(SELECT %L::varchar AS warehouse_no, 1 AS "percent")', Warehouse_No)
                            ELSE format('%I', lower(WarehouseTable)) END;
    goods text := CASE WHEN COALESCE(Goods_No, '') <> '' THEN format('(SELECT %L::varchar AS goods_no)', Goods_No)
                       ELSE format('%I', lower(GoodsTable)) END;
BEGIN
    EXECUTE format('CREATE TEMP TABLE %I AS SELECT CASE WHEN %s = 1 THEN %L ELSE x.warehouse_no END AS warehouse_no, x.goods_no, x.colorid, x.long, %s'
        || ' FROM (SELECT ws.warehouse_no, ws.goods_no, ws.colorid, ws.long, %s FROM warehousestock ws JOIN %s w ON w.warehouse_no = ws.warehouse_no'
        || '       WHERE EXISTS (SELECT 1 FROM %s g WHERE g.goods_no = ws.goods_no)'
        || '       UNION ALL SELECT o.warehouse_no, o.goods_no, o.colorid, o.long, %s FROM occupy o JOIN %s w ON w.warehouse_no = o.warehouse_no'
        || '       WHERE EXISTS (SELECT 1 FROM %s g WHERE g.goods_no = o.goods_no) AND o.kscustomer_id = ANY (string_to_array(%L, '',''))) x'
        || ' GROUP BY 1, x.goods_no, x.colorid, x.long',
        lower(DataTable), COALESCE(IsTotal, 0), '', size_columns('warehousestock', 'sum(x.%1$I) AS %1$I'),
        size_columns('warehousestock', 'ws.%1$I * w."percent" AS %1$I'), warehouses, goods,
        size_columns('occupy', '-o.%1$I * w."percent" AS %1$I'), warehouses, goods, COALESCE(KSCustomer_ID, ''));
END $$;

-- ColTable gets one row per size cell of RowTable: its other columns, the goods' size code for
-- that column (Size) and the cell (Quantity); IsDelNull 1 leaves out empty and zero cells.
CREATE PROCEDURE p_GetColDataFromSize(RowTable varchar, ColTable varchar, IsDelNull int DEFAULT 1)
LANGUAGE plpgsql AS $$
DECLARE
    other text;
    cells text;
BEGIN
    SELECT string_agg(format('r.%I', a.attname), ', ' ORDER BY a.attnum) INTO other
    FROM pg_attribute a WHERE a.attrelid = quote_ident(lower(RowTable))::regclass AND a.attnum > 0 AND NOT a.attisdropped AND a.attname !~ '^s[0-9]+$';
    SELECT string_agg(format('(%s, r.%I)', substring(a.attname FROM 2), a.attname), ', ') INTO cells
    FROM pg_attribute a WHERE a.attrelid = quote_ident(lower(RowTable))::regclass AND a.attnum > 0 AND NOT a.attisdropped AND a.attname ~ '^s[0-9]+$';
    EXECUTE format('CREATE TEMP TABLE %I AS SELECT %s, gs.size, v.quantity FROM %I r CROSS JOIN LATERAL (VALUES %s) v(sizeindex, quantity)'
        || ' JOIN goodssize gs ON gs.goods_no = r.goods_no AND gs.sizeindex = v.sizeindex WHERE %s = 0 OR COALESCE(v.quantity, 0) <> 0',
        lower(ColTable), other, lower(RowTable), cells, COALESCE(IsDelNull, 1));
END $$;
