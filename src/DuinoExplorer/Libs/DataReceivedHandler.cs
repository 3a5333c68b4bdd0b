namespace MonoMobile.Dialogs.Remote.Discovery
{
	/// <summary>
	/// Represents the callback for the
	/// <see cref="UsidClient.DataReceived"/> event.
	/// </summary>
	public delegate void DataReceivedHandler(
		object sender, DataReceivedEventArgs e);
}
