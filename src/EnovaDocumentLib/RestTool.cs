/*
 * Sends a JSON HTTP request and deserializes the JSON reply into a caller-chosen type, recording
 * the address, payload, raw reply and any exception in static fields. Errors are caught, so
 * callers get default(T) and must check LastException.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace EnovaDocumentLib
{
    public class RestTool
    {
        /// <summary>
        /// Shared by all callers and overwritten by each call, so read them right after it.
        /// </summary>
        public static string LastInfo = "";
        public static string LastPath = "";
        public static object LastObject = null;
        public static Exception LastException = null;

        public enum RType
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        public static T makeRequest<T>(string adress, object obj, RType rtype, bool auth = true)
        {
			LastObject = obj;
			LastInfo = "";
			LastException = null;
			LastPath = adress;

			ServicePointManager.Expect100Continue = true;
			ServicePointManager.DefaultConnectionLimit = 9999;

			var request = (HttpWebRequest)WebRequest.Create(adress);
			request.ContentType = "application/json";
			request.Accept = "application/json";
			// The enum name is the HTTP verb, e.g. RType.PUT sends "PUT".
			request.Method = rtype.ToString();
			
			// A body is written only for a non-null obj, omitting its null properties.
			if(obj != null)
			{
				using (var streamWriter = new StreamWriter(request.GetRequestStream()))
				{
					{
						var json = JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings {
							NullValueHandling = NullValueHandling.Ignore
						});
						streamWriter.Write(json);
					}
				}
			}

			string responseString = "";

			try
			{
				// An HTTP error status throws here, leaving responseString empty.
				using (var responseReader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
					responseString = responseReader.ReadToEnd();
			}
			catch(Exception ex)
			{
				LastException = ex;
			}

			if (!string.IsNullOrEmpty(responseString))
			{
				try
				{
					LastInfo = responseString;
					var serSettings = new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };
					return JsonConvert.DeserializeObject<T>(responseString, serSettings);
				}
				catch (Exception ex)
				{
					LastException = ex;
				}
			}

			// Reached on an empty reply or a failed request or parse.
			return default(T);
		}
        
    }
}
