using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

// Drives the portal stand-in (stubs/portal.py) through its /_stub/ routes.
static class Portal {
  internal const string Url = "https://immich-server.example:8443/";
  internal const string Password = "Segreta1";
  internal static Dictionary<string, object> Control(string path, object body = null) {
    var request = (HttpWebRequest)WebRequest.Create(Url + "_stub/" + path);
    // A body turns the request into a POST of JSON, and no body sends a GET.
    request.Method = body == null ? "GET" : "POST";
    if (body != null) {
      byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
      request.ContentType = "application/json"; request.ContentLength = data.Length;
      using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
    }
    using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream()))
      return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
  }
  internal static string Account(long quota, bool approved = true) {
    // Ten hex characters from a new GUID give each test its own user.
    string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
    Control("accounts", new { user, password = Password, quota, approved });
    return user;
  }
  internal static Dictionary<string, object> Used(string user) {
    // An unknown user throws KeyNotFoundException.
    return (Dictionary<string, object>)((Dictionary<string, object>)Control("state")["accounts"])[user];
  }
}
