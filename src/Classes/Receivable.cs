/*
 * Puts either a transfer order awaiting receipt or a purchase order header into one read-only
 * shape. IsTransferOrder tells which constructor built it.
 */
using Core.Data;

namespace Core.Classes;

public class Receivable
{
    private int id;
    private int offlineId;
    private bool isTransferOrder;
    private string altId;
    private string supplierOrWarehouse;
    private string materialIcon;

    public int Id { get => id; }
    public int OfflineId { get => offlineId; }
    public bool IsTransferOrder { get => isTransferOrder; }
    public string AltId { get => altId; }
    public string SupplierOrWarehouse { get => supplierOrWarehouse; }
    public string MaterialIcon { get => materialIcon; }
    public string ShipVia { get; set; }
    public int Shipped { get; set; }

    public Receivable(Rest.TransferOrderReceive transferOrder)
    {
        id = transferOrder.TransferOrderId;
        isTransferOrder = true;
        // The label is the lexicon text followed by "# " and the transfer order id.
        altId = $"{Lang.Lexicon.GetConcept("TRANSFERORDER", true, true)}# {id}";
        supplierOrWarehouse = transferOrder.OriginWarehouse.WarehouseName;
        //Offline only
        offlineId = transferOrder.OfflineTransferOrderReceiveId;
        // Transfer orders get a fixed icon glyph; purchase orders get an empty string.
        materialIcon = "\uEBB8";
        ShipVia = transferOrder.ShipVia;
        Shipped = transferOrder.Shipped;
    }

    /// <summary>
    /// For purchase orders, ShipVia stays null, Shipped stays 0 and OfflineId is 0.
    /// </summary>
    public Receivable(PurchaseOrderHeader purchaseOrderHeader)
    {
        id = purchaseOrderHeader.pohid;
        isTransferOrder = false;
        altId = $"{Lang.Lexicon.GetField("PURCHASEORDER", "POFPONUM", true)} {purchaseOrderHeader.pohaltid}";
        supplierOrWarehouse = purchaseOrderHeader.suppliername;
        //Offline only
        offlineId = 0;
        materialIcon = "";
    }
}
