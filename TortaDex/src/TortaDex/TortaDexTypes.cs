namespace TortaDex
{
	public delegate void ParamLessDelegate();
	public delegate void TStringDelegate(string s);
	public delegate void TOnNotifyDelegate(object sender);

	/// <summary>
	/// Parity as the DCB holds it
	/// </summary>
	public enum Parity {none = 0, odd = 1, even = 2};

	/// <summary>
	/// Stop bits as the DCB holds them
	/// </summary>
	public enum StopBits {one = 0, two = 2};
}
