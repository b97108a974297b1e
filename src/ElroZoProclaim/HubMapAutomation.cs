/*
 * Exposes a COM-creatable object whose Link method reads an XML string, takes an optional URL, a
 * destination entity and a list of id values from it, and forwards them as requests. The
 * constructor builds the request factory and the message queue that every Link call shares. Link
 * sends a custom selection message and then a bring-to-front request through that queue. Dispose
 * releases the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using ElroZo.Api;

namespace ElroZoProclaim
{
	/// <summary>
	/// A dual interface exposes Link to both early-bound and late-bound COM clients.
	/// </summary>
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("0FECA8AD-3990-4E73-A541-1B6AC73BAE53")]
	public interface IMapAutomation
	{
		bool Link(string xml);
	}

	/// <summary>
	/// With no class interface, COM clients see only IMapAutomation, which is declared the default.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("C32C70FF-F75C-443A-AC4E-6C894B18D184")]
	[ProgId("ElroZoProclaim.MapAutomation")]
	[ComDefaultInterface(typeof (IMapAutomation))]
	public class MapAutomation : IMapAutomation, IDisposable
	{
		static readonly Logger _log = LoggerFactory.Create("ElroZoProclaim.MapAutomation");

		readonly WeaveRequest _requests;
		readonly MessageQueue _queue;

		public MapAutomation()
		{
			_log.Message("Starting Weave Map Link for Tech One v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
			_requests = new WeaveRequest("proclaim");
			_queue = new MessageQueue("");
		}

		/// <summary>
		/// The finalizer passes false, so the queue is disposed only through an explicit Dispose
		/// call.
		/// </summary>
		~MapAutomation()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
				_queue.Dispose();
		}

		public bool Link(string xml)
		{
			// Malformed XML makes Parse throw, and the exception reaches the caller instead of a
			// false result.
			var doc = XDocument.Parse(xml);

			string url = GetUrl(doc);
			// The URL is optional, so when it is absent the Url set by an earlier call stays in
			// effect.
			if (url != null)
			{
				_log.Message("Extracted URL " + url + " from xml");
				_requests.Url = url;
			}

			var entity = GetEntity(doc);
			if (entity == null)
			{
				_log.Message("Unable to extract Entity from xml");
				return false;
			}

			_log.Message("Extracted Entity " + entity + " from xml");

			var ids = GetIds(doc);
			// ToArray never returns null, so the real check is for a document with no VALUE
			// elements; a VALUE without a Value attribute still counts, as a null id.
			if (ids == null || !ids.Any())
			{
				_log.Message("Unable to extract Ids from xml");
				return false;
			}

			_log.Message(string.Format("Extracted {0} Ids from xml", ids.Length));

			var data = new Dictionary<string, object>(2) { { "entity", entity }, { "ids", ids } };

			// The result of the selection send is ignored, so the return value reflects only the
			// bring-to-front send.
			_queue.Send(_requests.Custom("com.renvotor.proclaim.SetSelection", data));
			return _queue.Send(_requests.BringToFront());
		}

		string GetUrl(XDocument doc)
		{
			return doc
				.Descendants("PROPERTY")
				.Where(el => (string) el.Attribute("Name") == "URL")
				.Select(el => (string) el.Attribute("Value"))
				.FirstOrDefault();
		}

		string GetEntity(XDocument doc)
		{
			// Only the first LINKAGE is read, and one lacking DestinationEntity gives null, which
			// Link treats as no entity.
			return doc
				.Descendants("LINKAGE")
				.Select(el => (string) el.Attribute("DestinationEntity")).FirstOrDefault();
		}

		string[] GetIds(XDocument doc)
		{
			return doc.Descendants("VALUE").Select(el => (string) el.Attribute("Value")).ToArray();
		}
	}
}
