/*
 * Builds a tree of display rows that compares a kit's bill of materials with the serials recorded
 * under the kit's serial, lets the UI verify rows or change their quantity and status, and saves
 * the result. GetSubKit pairs each child serial with a KIT line for the same item and turns
 * leftover lines into rows without a serial. Each row's constructor calls GetSubKit again for its
 * own item, so the whole tree is built recursively. SaveInspection records the overall verified
 * flag on the kit serial, pushes changes from unverified leaf rows into the complete BOM, and then
 * generates transfers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Csla.WORMapper;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.Data;

namespace ValviVik.ATR.BOL
{
    public class KitInspection
    {
        public KitInspection(string kitItemNumber, string serialId)
        {                      
            _serialId = serialId;
            _kitItemNumber = kitItemNumber;
            // Top-level rows get an empty parent id. Each row's UniqueId becomes the ParentId of
            // its children, so flattened rows can still be linked back into a tree.
            KitBom = GetSubKit(kitItemNumber, serialId, string.Empty);
        }

        /// <summary>
        /// Example: a line for item A with Quantity 2 and an A serial under serialId gives one
        /// serial row for A. The line drops to 1, so a second row without a serial covers the one
        /// unit that was not found. A child serial whose item has no KIT line produces no row.
        /// </summary>
        public static List<KitInspectionDisplayItem> GetSubKit(string kitItemNumber, string serialId, string parentId)
        {
            List<KitInspectionDisplayItem> res = new List<KitInspectionDisplayItem>();
            var baseKits = new List<KIT>(KIT.GetReadOnlyList("KITNUMBER = {0}", "ITEMNUMBER", new object[] { kitItemNumber }));

            // With no serial, every KIT line becomes a single unserialized row at its full
            // quantity.
            if (!string.IsNullOrEmpty(serialId))
            {
                KIT tmpkit;
                foreach (var srl in ItemSerial.GetReadOnlyList("PARENTID = {0}", "SERIALID", new object[] { serialId }))
                {
                    tmpkit = baseKits.Where(kit => kit.ItemNumber == srl.ItemNumber).FirstOrDefault();
                    if (tmpkit != null)
                    {
                        res.Add(new KitInspectionDisplayItem(tmpkit, srl, parentId));

                        // This decrements the KIT object in place, so serial rows already built
                        // from it see the reduced quantity too. A null Quantity stays null under
                        // the decrement, never equals 0, and so that line is never removed.
                        tmpkit.Quantity--;
                        if (tmpkit.Quantity == 0)
                            baseKits.Remove(tmpkit);
                    }
                }
            }

            // These are the lines left over, including partly consumed ones, and they become rows
            // without a serial.
            res.AddRange(baseKits.Select(k => new KitInspectionDisplayItem(k, null, parentId)));

            return res;
        }

        /// <summary>
        /// Produces a depth-first, pre-order list: each top-level row comes before its descendants.
        /// </summary>
        public List<KitInspectionDisplayItem> FlattenKit()
        {
            var flattenKit = new List<KitInspectionDisplayItem>();
            foreach (var approvableItem in KitBom)
            {
                foreach (var res in approvableItem.FlattenKit())
                {
                    flattenKit.Add(res);
                }
            }

            return flattenKit;
        }

        public bool KitVerified()
        {
            // A row with children counts only through its leaves. An empty KitBom counts as
            // verified, because All on an empty list is true.
            return KitBom.All(k => k.IsAllVerified());
        }

        public bool SaveInspection()
        {
            var verified = KitVerified();
            var kitSerial = ItemSerial.Get(_serialId);
            // SetKitVerified can set verified to false when the serial's save fails validation, so
            // the branch below and GenerateTransfers use that possibly lowered value.
            SetKitVerified(ref kitSerial, ref verified);

            var kitbom = ValviVik.CribMaster.BOL.Managers.KitManager.KitBOM.GetCompleteBOM(kitSerial);
            if (!verified)
            {
                foreach(var item in FlattenKit())
                {
                    // Only unverified leaf rows are pushed. Rows with children hold no quantity or
                    // status of their own to save.
                    if (!item.Verified
                        && item.SubKit.Count <= 0)
                    {
                        // The component is matched on both item number and owning kit number,
                        // because the same item can appear in more than one sub-kit of the
                        // complete BOM.
                        var component = kitbom.Components.Where(com => com.ItemNumber == item.ItemNumber && com.KitNumber == item.KitItemNumber).FirstOrDefault();
                        // while returning sub-expired item, need to update quantity on the fly
                        if (string.IsNullOrEmpty(item.SerialId)
                            && item.Quantity < item.Kit.Quantity.GetValueOrDefault(1))
                        {
                            // Example: a line of 5 that the user lowered to 3 sends GoodQty 3. The
                            // Quantity setter left the row unverified because 3 is less than 5.
                            component.GoodQty = item.Quantity;
                        }
                        else if (!string.IsNullOrEmpty(item.SerialId))
                        {
                            // A missing status maps to -1, the same value the row constructor uses
                            // for rows without a serial.
                            var status = item.Status.GetValueOrDefault((GaugeStatuses)(-1));
                            var kitItem = ItemSerial.Get(item.SerialId);
                            // The serial is saved only when the chosen status differs from the
                            // stored one.
                            if (kitItem.Status != (int)status)
                            {
                                try
                                {
                                    var setter = kitItem.GetStatusSetter();
                                    setter.Status = status;
                                    kitItem.Save();
                                }
                                catch (Csla.Validation.ValidationException)
                                {
                                    // A status that fails validation is handed to the externally
                                    // assigned dialog delegate instead of stopping the save loop.
                                    StatusChangeDialogShower(kitItem, false, false, false);
                                }
                            }
                        }
                    }
                }
            }

            // Transfers are generated whether or not the kit was verified. The flag is passed so
            // the BOM can tell the two cases apart.
            kitbom.GenerateTransfers(verified);
            return verified;
        }

        public class KitCancelException : Exception
        {
            public KitCancelException() : base() { }         
        }

        /// <summary>
        /// This static callback is invoked from SaveInspection when a serial status change fails
        /// validation, and it receives the item serial.
        /// </summary>
        public static Action<ItemSerial, bool, bool, bool> StatusChangeDialogShower { get; set; }        

        public List<KitInspectionDisplayItem> KitBom { get; set; }
        
        public static bool ItemNeedsInspection(string itemNumber)
        {
            return ItemNeedsInspection(ATR.Data.Inventry.Get(itemNumber));            
        }


        /// <summary>
        /// Returns true only when the record exists, the ForceKitInspection setting is on, the
        /// connection is up, the item type is Kit, and Serialized equals 1. A null Serialized
        /// counts as not serialized.
        /// </summary>
        public static bool ItemNeedsInspection(ATR.Data.Inventry inv)
        {
            if (inv != null
                && Settings.Default.ForceKitInspection
                && ATRLiteManager.Connected
                && inv.GetItemType() == ItemTypes.Kit)
            {
                return inv.Serialized.GetValueOrDefault(0) == 1;                                
            }
                        
            return false;
        }

        /// <summary>
        /// When disconnected or when serial is null, nothing is saved and verified is left
        /// unchanged. A validation failure forces verified to false. Any other exception marks the
        /// connection as disconnected and leaves verified as it was.
        /// </summary>
        public static void SetKitVerified(ref ItemSerial serial, ref bool verified)
        {
            try
            {
                if (ATRLiteManager.Connected && serial != null)
                {
                    serial.AssemblyStatus = (byte)(verified ? 0 : 2);
                    // The saved instance replaces the caller's reference, so later reads see the
                    // stored record.
                    serial = serial.Save();
                }
            }
            catch (Csla.Validation.ValidationException)
            {                
                verified = false;
            }
            catch (Exception ex)
            {
                ATRLiteManager.SetDisconnected(ex);
            }
        }

        /// <summary>
        /// Implements the DevExpress data-error interface so a bound grid can show a per-row
        /// warning or critical error.
        /// </summary>
        public class KitInspectionDisplayItem : DevExpress.XtraEditors.DXErrorProvider.IDXDataErrorInfo
        {
            KIT _kit;            
            int _qty;
            GaugeStatuses? _originalValue;

            public KitInspectionDisplayItem(KIT kit, ItemSerial serial, string parentId)
            {
                ParentId = parentId;
                UniqueId = Guid.NewGuid().ToString();
                _kit = kit;
                Status = (GaugeStatuses)(serial == null ? -1 : serial.Status.Value);
                // This snapshot of the starting status lets StatusChanged detect whether the user
                // picked a new status.
                _originalValue = Status;
                SerialId = serial == null ? string.Empty : serial.SerialID;
                Description = kit.Description1;
                // This recursion builds the row's own children from its item number and serial,
                // and uses this row's UniqueId as their parent.
                SubKit = new BindingList<KitInspectionDisplayItem>(GetSubKit(_kit.ItemNumber, SerialId, UniqueId));
                // A serialized row stands for exactly one unit. An unserialized row starts at the
                // line's quantity, which may already be reduced by GetSubKit, or at 1 if that
                // quantity is null.
                _qty = serial == null ? _kit.Quantity.GetValueOrDefault(1) : 1;
                Verified = false;
            }

            public string ParentId { get; set; }
            public string UniqueId { get; set; }

            internal KIT Kit { get { return _kit; } }
            public string Description { get; private set; }

            public bool IsKit()
            {
                return SubKit.Count > 0;
            }

            public IEnumerable<KitInspectionDisplayItem> FlattenKit()
            {
                yield return this;
                foreach (var approvableItem in SubKit)
                {
                    foreach (var subitem in approvableItem.FlattenKit())
                    {
                        yield return subitem;
                    }
                }
            }

            public BindingList<KitInspectionDisplayItem> SubKit { get; private set; }

            public string ItemNumber
            {
                get
                {
                    return _kit.ItemNumber;
                }
            }

            public int Quantity
            {
                get
                {
                    return _qty;
                }

                set
                {
                    _qty = value;
                    // Setting the quantity also recomputes Verified. Example: with a kit quantity
                    // of 4, setting 4 verifies the row and setting 3 clears it. A null kit
                    // quantity makes the comparison false.
                    Verified = _qty >= _kit.Quantity;

                }
            }

            public string SerialId { get; private set; }

            public bool Verified { get; set; }

            public bool IsAllVerified()
            {
                // A row with children ignores its own Verified flag and reports the combined state
                // of its leaves.
                if (SubKit.Count > 0)
                    return SubKit.All(k => k.IsAllVerified());
                return Verified;
            }

            public void GetPropertyError(string propertyName, DevExpress.XtraEditors.DXErrorProvider.ErrorInfo info) { }

            public void GetError(DevExpress.XtraEditors.DXErrorProvider.ErrorInfo info)
            {
                // Only unverified leaves show errors. A serialized leaf is critical until its
                // status changes. An unserialized line of quantity 1 gets a warning with no text.
                // A larger line is critical while its quantity still equals the full kit amount. A
                // lowered quantity shows no error, because SaveInspection sends it as GoodQty.
                if (!Verified && SubKit.Count == 0)
                {
                    if (_kit.IsSerialized && !StatusChanged())
                    {
                        info.ErrorType = DevExpress.XtraEditors.DXErrorProvider.ErrorType.Critical;
                        info.ErrorText = string.Format("Set Serial Status on Item {0}, Serial ID {1} or set it to Verified", ItemNumber, SerialId);
                    }
                    else
                    {
                        if (!_kit.IsSerialized)
                        {
                            if (_kit.Quantity == 1)
                                info.ErrorType = DevExpress.XtraEditors.DXErrorProvider.ErrorType.Warning;
                            else if (Quantity == _kit.Quantity)
                            {
                                info.ErrorType = DevExpress.XtraEditors.DXErrorProvider.ErrorType.Critical;
                                info.ErrorText = string.Format("Set Available Quantity on Item {0}, or set it to Verified", ItemNumber);
                            }
                        }
                    }
                }
            }

            public string KitItemNumber
            {
                get { return _kit.KitNumber; }
            }

            private bool StatusChanged()
            {
                return Status != _originalValue;                
            }

            public GaugeStatuses? Status { get; set; }
        }

        #region privates

        readonly string _serialId;
        readonly string _kitItemNumber;

        #endregion

    }
}
