/*
 * Receives map display requests through the ICOMGIS interface and forwards them as requests built
 * by a WeaveRequest and sent over a MessageQueue. Parameters must be called first, because it
 * stores the layer names, the id delimiter and the request URL that Display relies on. Display
 * maps a level code to a layer, splits the id list and sends four requests in a fixed order.
 * Return sends only the bring-to-front request. Exceptions inside Display and Return are logged
 * and not thrown back to the caller.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using ElroZo.Api;

namespace Pathway
{
    [ComVisible(false)]
    public class COMGIS0 : ICOMGIS, IDisposable
    {
        #region private fields for config parameters
        /// <summary>
        /// These are set only by Parameters, so until it runs they are null and Display finds a
        /// null layer and a null delimiter.
        /// </summary>
        private string _gisPath;
        private string _propertyLayer;
        private string _propertyRefFld;
        private string _titleLayer;
        private string _titleRefFld;
        private string _parcelLayer;
        private string _parcelRefFld;
        private string _streetLayer;
        private string _streetRefFld;
        private string _delimiter;
        private string _gisParams;
        /// <summary>
        /// Holds what is left of gisParams after Parameters trims it, and is also copied to the
        /// request builder's Url.
        /// </summary>
        private string _url;
        #endregion

        /// <summary>
        /// _requests only builds requests, and each one goes out through _queue, which is the only
        /// member that Dispose releases.
        /// </summary>
        private readonly WeaveRequest _requests;
        private readonly MessageQueue _queue;

        /// <summary>
        /// Logs the four-part assembly version, then creates the request builder and the queue that
        /// all later calls use.
        /// </summary>
        public COMGIS0()
        {
            _log.Message("Created " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
            _requests = new WeaveRequest("pathway");
            _queue = new MessageQueue("");
        }
        /// <summary>
        /// Dispose(false) releases nothing, so the queue is released only by an explicit Dispose
        /// call, which also suppresses this finalizer.
        /// </summary>
        ~COMGIS0() { Dispose(false); }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _queue.Dispose();
            }
        }

        public void Ping()
        {
            _log.Message("Ping");
        }

        /// <summary>
        /// Sends the bring-to-front request without changing the selection, and logs any failure.
        /// </summary>
        public void Return()
        {
            _log.Message("Return");
            try
            {
                _queue.Send(_requests.BringToFront());
            }
            catch (Exception ex)
            {
                _log.Message("Unable to display", ex);
            }
        }

        #region ICOMGIS implementation - ICOMGIS methods

        public void Display(string level, string data)
        {
            _log.Message("Display level " + level + ", data " + data);
            try
            {
                string layer;
                // Level codes are matched exactly and case-sensitively, and an unknown code is
                // logged with nothing sent.
                switch (level)
                {
                    case "PROP":
                        layer = _propertyLayer;
                        break;
                    case "PARC":
                        layer = _parcelLayer;
                        break;
                    case "TITL":
                        layer = _titleLayer;
                        break;
                    case "STRT":
                        layer = _streetLayer;
                        break;
                    default:
                        _log.Message("Invalid level, " + level + ", exiting");
                        return;
                }
                _log.Message("Level " + level + " mapped to " + layer);

                // Every character of the delimiter is a separator, so delimiter ",;" turns data
                // "1,2;3" into three ids, and empty data gives one empty id. A null delimiter, as
                // before Parameters runs, throws here and lands in the catch.
                var ids = data.Split(_delimiter.ToCharArray());
                _log.Message(String.Format("Have {0} ids", ids.Length));

                // The selection is sent between the begin-update and end-update requests, followed
                // by bring-to-front. If one Send throws, none of the requests after it are sent.
                _queue.Send(_requests.BeginUpdate());
                _queue.Send(_requests.SetSelection(layer, ids));
                _queue.Send(_requests.EndUpdate());
                _queue.Send(_requests.BringToFront());
            }
            catch (Exception ex)
            {
                _log.Message("Unable to display", ex);
            }
        }

        /// <summary>
        /// Logs each value, stores it, then derives the URL from gisParams. There is no catch here,
        /// so a null gisParams throws to the caller at StartsWith.
        /// </summary>
        public void Parameters(string gisPath, string propertyLayer, string propertyRefFld,
            string titleLayer, string titleRefFld, string parcelLayer, string parcelRefFld,
            string streetLayer, string streetRefFld, string delimiter, string gisParams)
        {
            _log.Message("GISPath " + gisPath);
            _log.Message("PropLayer " + propertyLayer);
            _log.Message("PropRefFld " + propertyRefFld);
            _log.Message("TitlLayer " + titleLayer);
            _log.Message("TitlRefFld " + titleRefFld);
            _log.Message("ParcLayer " + parcelLayer);
            _log.Message("ParcRefFld " + parcelRefFld);
            _log.Message("StrtLayer " + streetLayer);
            _log.Message("StrtRefFld " + streetRefFld);
            _log.Message("Delimiter " + delimiter);
            _log.Message("GisParams " + gisParams);

            _gisPath = gisPath;
            _propertyLayer = propertyLayer;
            _propertyRefFld = propertyRefFld;
            _titleLayer = titleLayer;
            _titleRefFld = titleRefFld;
            _parcelLayer = parcelLayer;
            _parcelRefFld = parcelRefFld;
            _streetLayer = streetLayer;
            _streetRefFld = streetRefFld;
            _delimiter = delimiter;
            _gisParams = gisParams;

            // One leading comma is dropped, then everything up to and including the first '|' is
            // removed, so ",A|B|C" becomes "A|B|C" and then "B|C". Without a '|', the trimmed
            // string is used whole.
            if (_gisParams.StartsWith(","))
            {
                _gisParams = _gisParams.Substring(1);
            }

            if (_gisParams.IndexOf("|") >= 0)
            {
                _gisParams = _gisParams.Substring(_gisParams.IndexOf("|") + 1);
            }

            // The URL is handed to the request builder here, so the Display and Return calls that
            // follow use it.
            _url = _gisParams;
            _requests.Url = _url;
            _log.Message("URL " + _url);
        }
        #endregion

        /// <summary>
        /// Static, so one logger is shared by all instances.
        /// </summary>
        private static readonly Logger _log = LoggerFactory.Create("Pathway.COMGIS2");
    }
}
