/*
 * Handles client messages by command name. "init" checks that the launch path in the payload names
 * an existing file, stores it and replies with the session id. "send" and "update" each start that
 * file with a different fixed argument. Both launch commands do nothing until an init has stored a
 * path. Any other non-null command is only logged.
 */
using System.Diagnostics;
using System.IO;
using ElroZo.Api;


namespace ElroZo.Addin.Authority
{
	public class Addin : BaseAddin
	{
		private string _launch;


		public Addin()
			: base("authority")
		{
			IsAvailable = true;
		}


		protected override void Process(ClientMessage message, HandleSuccess success, HandleFailure failure)
		{
			switch (message.Command)
			{
			case "init":
				DoInit(message.Payload, success, failure);
				break;

			case "send":
				DoSend();
				break;

			case "update":
				DoUpdate();
				break;

			default:
				if (message.Command != null)
				{
					Log.Message("Unknown command " + message.Command);
				}
				break;
			}
		}


		/// <summary>
		/// Sets IsAvailable back to true first, so a failure from an earlier init does not stick.
		/// Each failure path clears it again and calls failure without calling success.
		/// </summary>
		private void DoInit(dynamic payload, HandleSuccess success, HandleFailure failure)
		{
			IsAvailable = true;

			if (payload.launch == null)
			{
				IsAvailable = false;
				failure("ulaunch application has not been set", null);
				return;
			}

			var launch = payload.launch.Value;
			if (!File.Exists(launch))
			{
				IsAvailable = false;
				failure(string.Format("ulaunch application does not exist: {0}", launch), null);
				return;
			}

			// _launch is assigned only here, so a failed init leaves any path stored by an earlier
			// successful init in place.
			_launch = launch;
			Log.Message("Set ulaunch application to " + _launch);

			var sessionId = SessionInfo.SessionId;
			Log.Message(string.Format("Found session id {0}", sessionId));

			var response = new ClientResponse
			{
				{ "sessionid", sessionId }
			};
			success(response);
		}


		private void DoSend()
		{
			if (_launch == null) return;

			var info = new ProcessStartInfo(_launch, "/f GISREQ")
			{
				UseShellExecute = true,
				CreateNoWindow = true
			};
			System.Diagnostics.Process.Start(info);
		}


		private void DoUpdate()
		{
			if (_launch == null) return;

			var info = new ProcessStartInfo(_launch, "/f PRBULK")
			{
				UseShellExecute = true,
				CreateNoWindow = true
			};
			System.Diagnostics.Process.Start(info);
		}
	}
}
