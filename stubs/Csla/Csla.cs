// Stands in for CSLA .NET 3.x (Csla.dll): the data portal, the application context, property infos and the
// generic business base that TransactionableObject<T> and WORMapperBusinessBase<T> build on.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Csla
{
    public static class DataPortal
    {
        public static T Fetch<T>(object criteria)
        {
            T obj = (T)Activator.CreateInstance(typeof(T), true);
            Invoke(obj, "DataPortal_Fetch", criteria);
            (obj as Core.BusinessBase)?.MarkOld();
            return obj;
        }

        public static T Create<T>()
        {
            T obj = (T)Activator.CreateInstance(typeof(T), true);
            Invoke(obj, "DataPortal_Create");
            return obj;
        }

        private static void Invoke(object target, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(flags | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name != name || parameters.Length != args.Length)
                        continue;
                    if (args.Length == 1 && args[0] != null && !parameters[0].ParameterType.IsInstanceOfType(args[0]))
                        continue;
                    try
                    {
                        method.Invoke(target, args);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // This stub rethrows the exception from the DataPortal_ method unwrapped,
                        // whereas CSLA wraps such a failure in a DataPortalException.
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                    return;
                }
            }
            throw new DataPortalException(string.Format("{0} is not implemented by {1}", name, target.GetType()), null);
        }
    }

    [Serializable]
    public class DataPortalException : Exception
    {
        public DataPortalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public static class ApplicationContext
    {
        /// <summary>
        /// This stub keeps one dictionary for the whole process, whereas CSLA keeps the client
        /// context for each thread or web request.
        /// </summary>
        private static readonly HybridDictionary _clientContext = new HybridDictionary();

        public static HybridDictionary ClientContext
        {
            get { return _clientContext; }
        }
    }

    public class PropertyInfo<T>
    {
        public PropertyInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    [Serializable]
    public abstract class BusinessBase<T> : Core.BusinessBase where T : BusinessBase<T>
    {
        private readonly Dictionary<string, object> _fieldValues = new Dictionary<string, object>();

        protected static PropertyInfo<P> RegisterProperty<P>(PropertyInfo<P> info)
        {
            return info;
        }

        protected P GetProperty<P>(PropertyInfo<P> propertyInfo)
        {
            object value;
            return _fieldValues.TryGetValue(propertyInfo.Name, out value) ? (P)value : default(P);
        }

        protected void SetProperty<P>(PropertyInfo<P> propertyInfo, P newValue)
        {
            object oldValue;
            if (_fieldValues.TryGetValue(propertyInfo.Name, out oldValue) && Equals(oldValue, newValue))
                return;
            _fieldValues[propertyInfo.Name] = newValue;
            MarkDirty();
            ValidationRules.CheckRules(propertyInfo.Name);
        }

        protected virtual void DataPortal_Create()
        {
            ValidationRules.CheckRules();
        }

        protected bool DisableIEditableObject { get; set; }

        /// <summary>
        /// This stub only checks validity and resets the state flags, whereas CSLA's Save also
        /// refuses a child object and sends a dirty object through the data portal to its insert,
        /// update or delete method.
        /// </summary>
        public virtual T Save()
        {
            if (!IsDeleted && !IsValid)
                throw new Validation.ValidationException(ValidationMessage());
            if (IsDeleted)
                MarkNew();
            else
                MarkOld();
            return (T)this;
        }
    }

    /// <summary>The Structure classes of the CribMaster business layer: the base of its cachable (manager) objects.</summary>
    public static class Structure
    {
        [Serializable]
        public abstract class CSLACachableBusinessBase : Core.BusinessBase
        {
        }
    }
}
