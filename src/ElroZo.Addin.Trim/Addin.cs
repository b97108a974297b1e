/*
 * Connects the "trim" messaging add-in to a locally installed SDK. The constructor looks up the
 * install directory and marks the add-in available only when one is found. In that case it starts
 * with a link-based sender and makes the SDK assembly load from that directory. An "init" message
 * can swap the sender, and a "send" message passes dbid, field and data to whichever sender is
 * current.
 */
using System;
using System.IO;
using System.Reflection;
using ElroZo.Api;

namespace ElroZo.Addin.Trim
{
	public class Addin : BaseAddin
	{
		private readonly String _installDir;
		private ISender _sender;

		public Addin()
			: base("trim")
		{
			IsAvailable = false;

			_installDir = SdkFinder.FindInstalledPath();

			if (!String.IsNullOrEmpty(_installDir))
			{
				Log.Message("Trim binary directory found at " + _installDir);

				IsAvailable = true;

				_sender = new SenderLink(_installDir, Log);

				var pathToSdkDll = Path.Combine(_installDir, "HP.HPTRIM.SDK.dll");

				// The lambda captures the path, so any later request for an assembly whose name
				// contains the SDK name is loaded from the install directory rather than from the
				// usual probing paths.
				AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => AssemblyResolveEventHandler(sender, e, pathToSdkDll);
			}
			else
			{
				Log.Message("Unable to locate Trim install directory");
			}
		}

		protected override void Process(ClientMessage message, HandleSuccess success, HandleFailure failure)
		{
			switch (message.Command)
			{
				case "init":
					DoInit(message.Payload);
					break;
				case "send":
					DoSend(message.Payload);
					break;
				default:
					if (message.Command != null)
					{
						Log.Message("Unknown command " + message.Command);
					}

					break;
			}
		}

		private void DoInit(dynamic payload)
		{
			// just initialise the sender method in case this changes later

			if (payload == null) return;
			var method = payload.sender;
			if (method == null) return;
			// An unrecognised value leaves the current sender in place; each recognised value
			// builds a new sender over the same install directory.
			string value = payload.sender.Value as string;
			if (value == null) return;

			switch (value)
			{
				case "link":
					_sender = new SenderLink(_installDir, Log);
					break;
				case "exe":
					_sender = new SenderExe(_installDir, Log);
					break;
				case "direct":
					_sender = new SenderDirect(_installDir, Log);
					break;
			}
		}

		private void DoSend(dynamic payload)
		{
			try
			{
				var dbid = payload.dbid;
				var field = payload.field;
				var data = payload.data;
				_sender.Send(dbid, field, data);
			}
			catch (TypeInitializationException ex)
			{
				Log.Message("Unable to load the application", ex);
				throw new Exception("Unable to load HPE Content Manager client.", ex);
			}
		}

		private static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args, string pathToSdkDll)
		{
			// Returning null lets the runtime carry on its normal resolution for every other
			// assembly.
			return !args.Name.Contains("HP.HPTRIM.SDK") ? null : Assembly.LoadFrom(pathToSdkDll);
		}
	}
}
