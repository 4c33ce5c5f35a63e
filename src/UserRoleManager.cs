/*
 * Role codes and permission checks against a user's role list. Each Check method returns true when
 * any Roles entry has a rolecode equal, case-sensitively, to one of that check's accepted codes.
 * An empty list returns false, and a null list throws. Every check accepts ADMIN, and every check
 * except CheckChangeWarehouse also accepts OPGRP.
 */
using Core.Data;
using System.Collections.Generic;

namespace Core
{
    public static class UserRoleManager
    {
        /// <summary>
        /// Compared with == against Roles.rolecode, so the stored codes must match these strings
        /// exactly, including case.
        /// </summary>
        public const string TransferRoleCode = "TRANSFER";
        public const string AdminRoleCode = "ADMIN";
        public const string EldeliaRoleCode = "UBIQ";
        public const string AccountOwnerRoleCode = "ACCTOWNER";
        public const string ManagerRoleCode = "MANAGER";
        public const string BuyerRoleCode = "BUYER";
        public const string ReceiveRoleCode = "RECEIVE";
        public const string PickerRoleCode = "PICK";
        public const string PutawayRoleCode = "PUTAWAY";
        public const string ApproverRoleCode = "APPROVER";
        public const string StockRoleCode = "STOCK";
        public const string SalesRoleCode = "SALES";
        public const string CreateOrdersRoleCode = "CREATEORD";
        public const string ViewOrdersRoleCode = "VIEWORD";
        public const string AssemblyRoleCode = "ASSEMBLY";
        public const string AllocateRoleCode = "ALLOCATE";
        public const string MobileRoleCode = "MOBILE";
        public const string PackRoleCode = "PACK";
        public const string ShipRoleCode = "SHIP";
        public const string IssueRoleCode = "ISSUE";
        public const string KitAdminRoleCode = "KITITEM";
        public const string VendorCatalogRoleCode = "VENDCAT";
        public const string VenderRoleCode = "VENDOR";
        public const string OperationGroupRoleCode = "OPGRP";
        public const string AdministrationGroupRoleCode = "ADMINGRP";
        public const string ItemAdminRoleCode = "ITEMADMIN";
        public const string ItemAdminInternalDetailRoleCode = "ITEMINT";
        public const string ItemAdminSalesDetailRoleCode = "ITEMSALE";
        public const string ItemAdminImageRoleCode = "ITEMIMAGE";
        public const string ItemAdminAddRoleCode = "ITEMADD";
        public const string ItemAdminEditRoleCode = "ITEMEDIT";
        public const string ItemAdminAssemblyRoleCode = "ITEMASSEMB";
        public const string CustomerAdminRoleCode = "CUSTADMIN";
        public const string CustomerRoleCode = "CUST";  
        public const string DaemonRoleCode = "SYSTEM";
        public const string ImporterRoleCode = "IMPORT";
        public const string ExporterRoleCode = "EXPORT";
        public const string DataImporterRoleCode = "DATAIMPORTER";
        public const string ViewInventoryRoleCode = "VIEWINV";
        public const string ViewShippedRoleCode = "VIEWSHIPPD";
        public const string ReportManagerRoleCode = "REPMAN";
        public const string InboundsReportRoleCode = "INBREP";
        public const string PurchasingReportsRoleCode = "PURREP";
        public const string InventoryReportsRoleCode = "INVREP";
        public const string OrderFullfillmentReportsRoleCode = "FULREP";
        public const string ShipmentsReportRoleCode = "SHIPREP";
        public const string ClientChargesEditRoleCode = "EDITCHARGE";
        public const string ClientChargesAddRoleCode = "ADDCHARGE";
        public const string ClientChargesViewRoleCode = "VIEWCHARGE";
        public const string AdminReportsRoleCode = "ADMINREP";
        public const string AdminIntegrationsRoleCode = "MNGINTGR";
        public const string BuyerEditUFRoleCode = "BUYEDITUFS";
        public const string ViewInvStockRoleCode = "VIEWINSTCK";
        public const string ViewInvLocationRoleCode = "VIEWINVLOC";
        public const string ViewInvSupplierRoleCode = "VIEWINVSUP";
        public const string ViewInvParRoleCode = "VIEWINVPAR";
        public const string ViewInvKitsRoleCode = "VIEWINVKIT";
        public const string ViewInvAssemblyRoleCode = "VIEWINVASS";
        public const string ViewInvWarehousesRoleCode = "VIEWINVWHS";
		
        /// <summary>
        /// For example, roles [BUYER, RECEIVE] give true, while [BUYER] alone gives false.
        /// </summary>
        public static bool CheckReceiveRole (List<Roles> userRoles)
        {
            return userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == ReceiveRoleCode);
        }

        /// <summary>
        /// The narrowest check: only ADMIN or MOBILE. MANAGER and OPGRP do not grant it.
        /// </summary>
        public static bool CheckChangeWarehouse (List<Roles> userRoles)
        {
            return userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == MobileRoleCode);
        }
        
        /// <summary>
        /// Accepts ADMIN, OPGRP or APPROVER, so a user whose only role is MANAGER gets false.
        /// </summary>
        public static bool CheckAuthorizeAdjustmentsRole (List<Roles> userRoles)
        {
            return userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ApproverRoleCode);
        }

        /// <summary>
        /// The widest check, with eleven accepted codes including CUST and BUYER. The finer
        /// VIEWINV* codes such as VIEWINSTCK are not among them, so a user holding only those gets
        /// false.
        /// </summary>
        public static bool CheckViewInventoryRole (List<Roles> userRoles)
        {
            return userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == ApproverRoleCode || r.rolecode == StockRoleCode || r.rolecode == ViewInventoryRoleCode || r.rolecode == AllocateRoleCode || r.rolecode == PickerRoleCode || r.rolecode == BuyerRoleCode || r.rolecode == CustomerRoleCode || r.rolecode == PutawayRoleCode);
        }

        /// <summary>
        /// Accepts ADMIN, OPGRP, MANAGER or PICK.
        /// </summary>
        public static bool CheckPickerRole (List<Roles> userRoles)
        {
            return userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == PickerRoleCode);
        }

        /// <summary>
        /// Accepts everything CheckAuthorizeAdjustmentsRole accepts, plus MANAGER and STOCK.
        /// </summary>
        public static bool CheckStockTakerRole (List<Roles> userRoles)
        {
            return userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == ApproverRoleCode || r.rolecode == StockRoleCode);
        }

        /// <summary>
        /// Takes the same List&lt;Roles&gt; as the other checks, despite the parameter name.
        /// Accepts ADMIN, OPGRP or TRANSFER.
        /// </summary>
        public static bool CheckTransferRole (List<Roles> rolecodes)
        {
            return rolecodes.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == TransferRoleCode);
        }
    }
}
