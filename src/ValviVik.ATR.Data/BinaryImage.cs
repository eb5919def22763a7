/*
 * Keeps named structures as binary-serialized blobs in rows that are not captured images, so that
 * camera settings, user-table definitions and reason codes can be read back offline. Save methods
 * serialize a structure with BinaryFormatter into the row whose FileName is the structure's name,
 * creating that row only the first time. Load methods deserialize that row's bytes through a
 * binder that accepts only a fixed set of types. StoredDictionary sits on top of this and flattens
 * each business object into a dictionary of its simple property values, so only plain dictionaries
 * reach the blob.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Csla.WORMapper;
using CM = ValviVik.CribMaster.Data;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// Blobs of the kiosk (local table BINARYIMAGE): the pictures the cameras capture (ImageSourceType 0, uploaded then
    /// deleted) and the structures kept for offline use (camera settings, user-table info, reason codes), one row per
    /// structure named by FileName.
    /// </summary>
    public class BinaryImage : WORMapperBusinessBase<BinaryImage>
    {
        public enum ImageSourceTypes
        {
            Images = 0
        }

        /// <summary>A dictionary of central objects stored as one row, keyed by text.</summary>
        public class StoredDictionary : Dictionary<string, object>
        {
            /// <summary>Stores the dictionary as the row of structName (replacing the previous one).</summary>
            public void Save(object imageSourceType, string keyName, string structName)
            {
                // Each entry becomes a nested dictionary of values, so the blob holds only
                // dictionaries, strings and simple values, all of which StructureBinder accepts.
                var rows = new Dictionary<string, Dictionary<string, object>>();
                foreach (KeyValuePair<string, object> entry in this)
                {
                    rows[entry.Key] = ToValues(entry.Value);
                }
                // Convert.ToInt32 accepts an enum member as well as a plain int. The keyName ends
                // up in ImageDescription.
                SaveStructure(Convert.ToInt32(imageSourceType), keyName, structName, rows);
            }

            internal static StoredDictionary Load(string structName)
            {
                var dictionary = new StoredDictionary();
                // The as-cast gives null when the row is missing or holds some other structure.
                // The result is then an empty dictionary rather than an exception.
                var rows = LoadStructure(structName) as Dictionary<string, Dictionary<string, object>>;
                if (rows != null)
                {
                    foreach (KeyValuePair<string, Dictionary<string, object>> row in rows)
                    {
                        dictionary[row.Key] = FromValues(row.Value);
                    }
                }
                return dictionary;
            }

            private static Dictionary<string, object> ToValues(object value)
            {
                var values = new Dictionary<string, object>();
                // The assembly-qualified type name is stored under "$type" so FromValues can
                // rebuild the same class.
                values[TypeKey] = value.GetType().AssemblyQualifiedName;
                foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Only writable properties of simple types are kept. A nested object or list
                    // property is dropped, and an int? property is kept because IsSimple unwraps
                    // Nullable.
                    if (property.CanWrite && IsSimple(property.PropertyType))
                    {
                        values[property.Name] = property.GetValue(value, null);
                    }
                }
                return values;
            }

            private static object FromValues(Dictionary<string, object> values)
            {
                // An unknown type name throws here. Anything not derived from Csla BusinessBase is
                // refused before an instance is made.
                Type type = Type.GetType((string)values[TypeKey], true);
                if (!typeof(Csla.Core.BusinessBase).IsAssignableFrom(type))
                {
                    throw new SerializationException(string.Format("Type {0} is no stored business object.", type));
                }
                // Passing true lets a class with only a non-public parameterless constructor be
                // created.
                object value = Activator.CreateInstance(type, true);
                foreach (KeyValuePair<string, object> pair in values)
                {
                    // The "$type" entry is skipped. A stored name with no matching property is
                    // ignored, so values of properties that no longer exist are lost without
                    // error.
                    PropertyInfo property = pair.Key == TypeKey ? null : type.GetProperty(pair.Key);
                    if (property != null)
                    {
                        property.SetValue(value, pair.Value, null);
                    }
                }
                return value;
            }

            private static bool IsSimple(Type type)
            {
                type = Nullable.GetUnderlyingType(type) ?? type;
                return type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal);
            }

            /// <summary>
            /// The leading "$" keeps this key apart from real property names.
            /// </summary>
            private const string TypeKey = "$type";
        }

        private const string UserTableInfoStructName = "UserTableInfo";
        private const string SerialStatusReasonCodesStructName = "SerialStatusReasonCodes";
        /// <summary>
        /// Any value other than ImageSourceTypes.Images (0) works here, because FindStructure
        /// excludes only image rows.
        /// </summary>
        private const int StructureSourceType = -1;

        /// <summary>The name of the stored camera settings (the CAMERA rows of the kiosk's cribs by crib).</summary>
        public static string CameraStructName
        {
            get { return "CameraSettings"; }
        }

        [Key]
        public int BinaryImageNo { get; set; }
        public int? ImageSourceType { get; set; }
        public byte[] ImageData { get; set; }
        public int? ImageSize { get; set; }
        public DateTime? DateCreated { get; set; }
        public string ImageDescription { get; set; }
        public string FileName { get; set; }
        public string FileExt { get; set; }
        public string EmployeeID { get; set; }
        public int? ImageDateCRC { get; set; }
        public int? RetentionType { get; set; }

        /// <summary>The camera of the crib from the stored camera settings, or null.</summary>
        public static CM.CAMERA GetCameraSettings(int crib)
        {
            object camera;
            // On a missing crib TryGetValue leaves camera null, and the as-cast also yields null
            // when the stored object is some other type.
            StoredDictionary.Load(CameraStructName).TryGetValue(crib.ToString(), out camera);
            return camera as CM.CAMERA;
        }

        /// <summary>Keeps the central user-table definitions for offline use.</summary>
        public static void SaveUserTableInfo()
        {
            SaveStructure(StructureSourceType, "", UserTableInfoStructName, CM.Util.UserTableInfoList.Fetch());
        }

        /// <summary>The user-table definitions kept by the last download (empty before the first).</summary>
        public static CM.Util.UserTableInfoList GetUserTableInfo()
        {
            // A missing row or a different stored type gives an empty list instead of null.
            return LoadStructure(UserTableInfoStructName) as CM.Util.UserTableInfoList ?? new CM.Util.UserTableInfoList();
        }

        /// <summary>Keeps the central reason codes (code and description) for offline use.</summary>
        public static void SaveSerialStatusReasonCodes()
        {
            var codes = new Dictionary<string, string>();
            // When the list contains the same code twice, the later description overwrites the
            // earlier one.
            foreach (CM.CentralSchema.TransReason reason in CM.CentralSchema.TransReason.GetReadOnlyList("", "TransReasonCode"))
            {
                codes[reason.TransReasonCode] = reason.TransReasonDescription;
            }
            SaveStructure(StructureSourceType, "", SerialStatusReasonCodesStructName, codes);
        }

        private static void SaveStructure(int imageSourceType, string keyName, string structName, object structure)
        {
            byte[] data;
            using (var stream = new MemoryStream())
            {
                // The structure is serialized before the row is looked up. If serialization
                // throws, the stored row stays as it was.
                new BinaryFormatter().Serialize(stream, structure);
                data = stream.ToArray();
            }
            // Reusing the row found by name keeps one row per structure. FileName is set only on a
            // new row, and every save overwrites the other fields.
            BinaryImage row = FindStructure(structName);
            if (row == null)
            {
                row = Create();
                row.FileName = structName;
            }
            row.ImageSourceType = imageSourceType;
            row.ImageDescription = keyName;
            row.ImageData = data;
            row.ImageSize = data.Length;
            // DateCreated is reset on each save, so it records the last save rather than the
            // first.
            row.DateCreated = DateTime.Now;
            row.Save();
        }

        private static object LoadStructure(string structName)
        {
            BinaryImage row = FindStructure(structName);
            // A missing row and a row with no data both count as "nothing stored" to the callers.
            if (row == null || row.ImageData == null)
            {
                return null;
            }
            using (var stream = new MemoryStream(row.ImageData))
            {
                // The binder is consulted for each type named in the stream. Any type outside
                // StoredTypes aborts the read with a SerializationException.
                return new BinaryFormatter { Binder = new StructureBinder() }.Deserialize(stream);
            }
        }

        /// <summary>Reads back only the types the stored structures are made of.</summary>
        private class StructureBinder : SerializationBinder
        {
            /// <summary>
            /// The list must hold every type the saved structures contain, including the
            /// dictionaries' KeyValuePair types and the string comparer. If a structure gains a new
            /// member type, it must be added here or loading will fail.
            /// </summary>
            private static readonly HashSet<Type> StoredTypes = new HashSet<Type>
            {
                typeof(Dictionary<string, Dictionary<string, object>>), typeof(KeyValuePair<string, Dictionary<string, object>>),
                typeof(Dictionary<string, object>), typeof(KeyValuePair<string, object>),
                typeof(Dictionary<string, string>), typeof(KeyValuePair<string, string>), EqualityComparer<string>.Default.GetType(),
                typeof(CM.Util.UserTableInfoList), typeof(CM.Util.UserTableInfo),
                typeof(List<CM.Util.UserTableInfo.context>), typeof(CM.Util.UserTableInfo.context)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Joining the two parts gives an assembly-qualified name. A name that cannot be
                // resolved gives null and is rejected like a type outside the set.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !StoredTypes.Contains(type))
                {
                    throw new SerializationException(string.Format("Type {0} is no part of a stored structure.", typeName));
                }
                return type;
            }
        }

        /// <summary>The row of the stored structure (any row but a captured image), or null.</summary>
        private static BinaryImage FindStructure(string structName)
        {
            // Excluding image rows keeps a captured picture that happens to share a structure's
            // file name from being read or overwritten as that structure.
            return GetFirst("FILENAME = {0} AND IMAGESOURCETYPE <> {1}", "", structName, (int)ImageSourceTypes.Images);
        }
    }
}
