/*
 * A Collection<T> that can be frozen: after Seal, every insert, set, remove or clear passes
 * through VerifyUnsealed and throws InvalidOperationException. Seal first runs OnSealing, which by
 * default seals any items that are themselves ISealable. It then sets IsSealed and raises Sealed,
 * so children are sealed before the collection reports that it is sealed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace NormeTix.Support
{
    public class SealableCollection<T> : Collection<T>, ISealable
    {
        /// <summary>
        /// Defaults to true, so the parameterless and list-only constructors pass sealing on to the
        /// items.
        /// </summary>
        private bool sealChildren = true;

        public SealableCollection()
        {
        }

        /// <summary>
        /// Collection&lt;T&gt; wraps the given list rather than copying it, so changes made
        /// directly to items do not go through the seal check.
        /// </summary>
        public SealableCollection(IList<T> items) : base(items)
        {
        }

        public SealableCollection(bool sealChildren)
        {
            this.sealChildren = sealChildren;
        }

        public SealableCollection(bool sealChildren, IList<T> items) : base(items)
        {
            this.sealChildren = sealChildren;
        }

        public event EventHandler Sealed;

        public bool IsSealed { get; private set; }

        /// <summary>
        /// Calling Seal again repeats OnSealing and raises Sealed again, because nothing here
        /// prevents repeated calls.
        /// </summary>
        public void Seal()
        {
            OnSealing();

            this.IsSealed = true;

            OnSealed();
        }

        protected override void ClearItems()
        {
            this.VerifyUnsealed();
            base.ClearItems();
        }

        protected override void InsertItem(int index, T item)
        {
            this.VerifyUnsealed();
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this.VerifyUnsealed();
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            this.VerifyUnsealed();
            base.SetItem(index, item);
        }

        [DebuggerNonUserCode]
        protected void VerifyUnsealed()
        {
            if (this.IsSealed)
            {
                throw new InvalidOperationException("Cannot modify a sealed object");
            }
        }

        protected virtual void OnSealed()
        {
            var handler = Sealed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected virtual void OnSealing()
        {
            if (this.sealChildren)
            {
                foreach (var child in this.OfType<ISealable>())
                {
                    child.Seal();
                }
            }
        }
    }
}
