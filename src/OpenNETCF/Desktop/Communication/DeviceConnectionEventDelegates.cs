using OpenNETCF.Desktop.Communication;

namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// Defines the method sigature of the <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler.ActiveEvent" />
	/// event raised by <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler" />.
	/// </summary>
	public delegate void ActiveHandler();

	/// <summary>
	/// Defines the method sigature of the <see cref="DeviceConnectionEventHandler.AnswerEvent" />
	/// event raised by <see cref="DeviceConnectionEventHandler" />.
	/// </summary>
	public delegate void AnswerHandler();

	/// <summary>
	/// The copy link or cable file
	/// contains the IP address of the
	/// device to which the connection was
	/// made. This is then passed to the
	/// IPAddr event handler method.
	/// </summary>
	/// <param name="IP">The IP address of the connected device.</param>
	public delegate void IPAddrHandler(int IP);

	/// <summary>
	/// Defines the method sigature of the <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler.InactiveEvent" />
	/// event raised by <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler" />.
	/// </summary>
	public delegate void InactiveHandler();

	/// <summary>
	/// Defines the method sigature of the <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler.ListenEvent" />
	/// event raised by <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler" />.
	/// </summary>
	public delegate void ListenHandler();

	/// <summary>
	/// Defines the method sigature of the <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler.DisconnectEvent" />
	/// event raised by <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler" />.
	/// </summary>
	public delegate void DisconnectHandler();

	/// <summary>
	/// Defines the method sigature of the <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler.ErrorEvent" />
	/// event raised by <see cref="OpenNETCF.Desktop.Communication.DeviceConnectionEventHandler" />.
	/// </summary>
	public delegate void ErrorHandler();
}
