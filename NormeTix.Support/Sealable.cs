/*
 * A one-way freeze. Seal runs OnSealing while the object is still unsealed, then sets IsSealed and
 * raises Sealed; from then on VerifyUnsealed throws. Repeated calls run OnSealing and raise Sealed
 * again.
 */
using System;

namespace NormeTix.Support
{
	public abstract class Sealable : ISealable
	{
		public event EventHandler Sealed;

		public bool IsSealed { get; private set; }

		public void Seal()
		{
			OnSealing();
			IsSealed = true;

			var handler = Sealed;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		protected virtual void OnSealing()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		protected void VerifyUnsealed()
		{
			if (IsSealed) throw new InvalidOperationException("Cannot modify a sealed object");
		}
	}
}
