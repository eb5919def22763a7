// Stands in for the CribMaster server's serial item manager (ValviVik.CribMaster.BOL.Managers.SerialItemManager): gauge
// certification checks and the status change of a serial in the central ITEMSERIAL table.
using System;
using Csla.Validation;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using ValviVik.CribMaster.Util;

namespace ValviVik.CribMaster.BOL.Managers.SerialItemManager
{
    public static class SerialItemManager
    {
        /// <summary>A gauge may be issued until its next certification date.</summary>
        public static bool CanIssueGauge(Gauge gauge, out string msg)
        {
            msg = string.Empty;
            if (gauge.NextCertifyDate.HasValue && gauge.NextCertifyDate.Value < DateTimeHelper.Now)
            {
                msg = string.Format("Gauge {0} was due for certification on {1:d}.", gauge.SerialID, gauge.NextCertifyDate.Value);
                return false;
            }
            return true;
        }

        /// <summary>The gauge's certification interval type, from its item's gauge definition.</summary>
        public static CertIntervalType TypedGetCertifyIntervalType(Gauge gauge, InventryGauge definition, ref int? calibrationIntervalType,
            ref int? certifyIntervalType)
        {
            if (definition != null)
            {
                calibrationIntervalType = definition.CalibrationIntervalType;
                certifyIntervalType = definition.CertifyIntervalType;
            }
            return (CertIntervalType)certifyIntervalType.GetValueOrDefault();
        }
    }

    /// <summary>Sets the status of a serial; a reason code is required where central setting Options/PromptForStatusRC{status} says so.</summary>
    public class StatusSetter : Csla.BusinessBase<StatusSetter>
    {
        private string _statusReasonCode;

        public static StatusSetter Create(string serialId, GaugeStatuses newStatus)
        {
            var setter = new StatusSetter { SerialID = serialId, Status = newStatus };
            setter.ValidationRules.CheckRules();
            return setter;
        }

        private string SerialID { get; set; }

        public GaugeStatuses Status { get; set; }

        public string StatusReasonCode
        {
            get { return _statusReasonCode; }
            set
            {
                _statusReasonCode = value;
                ValidationRules.CheckRules("StatusReasonCode");
            }
        }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule<StatusSetter>(SerialExists, "SerialID");
            ValidationRules.AddRule<StatusSetter>(ReasonCodeRequired, "StatusReasonCode");
        }

        private static bool SerialExists(StatusSetter target, RuleArgs e)
        {
            e.Description = string.Format("Serial {0} does not exist.", target.SerialID);
            return ItemSerial.Exists(target.SerialID);
        }

        private static bool ReasonCodeRequired(StatusSetter target, RuleArgs e)
        {
            e.Description = string.Format("A reason code is required to set serial {0} to {1}.", target.SerialID, target.Status);
            return !string.IsNullOrEmpty(target.StatusReasonCode)
                || !GlobalSettingsCache.Get("Options", "PromptForStatusRC" + (int)target.Status, false);
        }

        public override StatusSetter Save()
        {
            StatusSetter saved = base.Save();
            ItemSerial serial = ItemSerial.Get(SerialID);
            serial.Status = (int)Status;
            serial.StatusDate = DateTimeHelper.Now;
            serial.Comments = string.IsNullOrEmpty(StatusReasonCode) ? serial.Comments : StatusReasonCode;
            serial.Save();
            return saved;
        }
    }
}
