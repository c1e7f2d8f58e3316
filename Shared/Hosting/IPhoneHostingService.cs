namespace Brarovo.Softphone.Shared.Hosting
{
	/// <summary>
	/// The caller's side of hosting: a started host process calls Connect to hand in its host.
	/// </summary>
	public interface IPhoneHostingService
	{
		void Connect(IPhoneHost phoneHost, int childProcessId);
	}

	/// <summary>
	/// The host process's side of hosting.
	/// </summary>
	public interface IPhoneHost
	{
		IPhone Create(PhoneSettings settings);

		/// <summary>
		/// Ends the host process.
		/// </summary>
		void Shutdown();
	}
}
