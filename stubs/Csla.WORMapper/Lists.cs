// Stands in for the Csla.WORMapper list classes: a read-only list, an editable root list whose items are saved one by
// one (SaveItem keeps indices), and a business list of child objects saved as a whole.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Csla.Validation;

namespace Csla.WORMapper
{
    public interface IEditableRootList<T> : IList<T>
    {
    }

    [Serializable]
    public class WORMapperReadOnlyListBase<T> : ReadOnlyCollection<T> where T : WORMapperBusinessBase<T>
    {
        internal WORMapperReadOnlyListBase(IList<T> items)
            : base(items)
        {
        }
    }

    /// <summary>A list that owns its items: each item added or set gets the list as its parent.</summary>
    [Serializable]
    public abstract class WORMapperOwningList<T> : Collection<T> where T : WORMapperBusinessBase<T>
    {
        internal WORMapperOwningList(IEnumerable<T> items)
        {
            foreach (T item in items)
                Add(item);
        }

        protected override void InsertItem(int index, T item)
        {
            item.SetParent(this);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            item.SetParent(this);
            base.SetItem(index, item);
        }
    }

    [Serializable]
    public class WORMapperEditableRootList<T> : WORMapperOwningList<T>, IEditableRootList<T> where T : WORMapperBusinessBase<T>
    {
        internal WORMapperEditableRootList(IEnumerable<T> items)
            : base(items)
        {
        }

        public static WORMapperEditableRootList<T> Get<K>(IEnumerable<K> keys, string keyColumn)
        {
            return new WORMapperEditableRootList<T>(WORMapperBusinessBase<T>.FetchByKeys(keys, keyColumn));
        }

        /// <summary>Saves item index (nothing when it is not dirty) and returns it; a deleted item stays in its place.</summary>
        public T SaveItem(int index)
        {
            T item = this[index];
            if (item.IsDirty)
                item.SaveSelf();
            return item;
        }
    }

    [Serializable]
    public class WORMapperBusinessListBase<T> : WORMapperOwningList<T> where T : WORMapperBusinessBase<T>
    {
        internal WORMapperBusinessListBase(IEnumerable<T> items)
            : base(items)
        {
        }

        /// <summary>Saves every dirty child; deleted children are deleted and leave the list.</summary>
        public WORMapperBusinessListBase<T> Save()
        {
            T invalid = this.FirstOrDefault(i => !i.IsDeleted && !i.IsValid);
            if (invalid != null)
                throw new ValidationException(invalid.ValidationMessage());
            foreach (T item in this.ToList())
            {
                if (!item.IsDirty)
                    continue;
                bool deleted = item.IsDeleted;
                item.SaveSelf();
                if (deleted)
                    Remove(item);
            }
            return this;
        }
    }
}
