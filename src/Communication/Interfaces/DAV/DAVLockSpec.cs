namespace Communication.Interfaces.DAV
{
	/// <summary>
	/// Describes the scope, owner and type of a DAV lock.
	/// </summary>
	public class DAVLockSpec
	{
		public DAVLockScope Scope { get; set; }

		public string Owner { get; set; }

		public DAVLockType LockType { get; set; }

		public DAVLockSpec()
		{
		}

		public DAVLockSpec(string owner)
		{
			Owner = owner;
		}
	}
}
