namespace Common
{
	/// <summary>
	/// A value given to a log message as formatted data (WithFormattedData), printed as the
	/// value it holds.
	/// </summary>
	public class FormattedMessageData<T>
	{
		public T Value;

		public FormattedMessageData(T value)
		{
			Value = value;
		}
	}
}
