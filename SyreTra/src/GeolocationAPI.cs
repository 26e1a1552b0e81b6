/*
 * Geocodes a free-text address by building a Google Maps geocode request URL with the address
 * URL-encoded, downloading the JSON reply synchronously and mapping it onto the plain property
 * classes below. The lowercase property names match the JSON keys, which lets JavaScriptSerializer
 * fill them by name, and the coordinates are held as strings.
 */
using System;
using System.Net;
using System.Web.Script.Serialization;

namespace SyreTra
{
  public class GoogleGeoCodeResponse
  {
    public string status { get; set; }
    public GoogleGeoCodeResponseResults[] results { get; set; }
  }

  public class GoogleGeoCodeResponseResults
  {
    public string formatted_address { get; set; }
    public geometry geometry { get; set; }
    public string[] types { get; set; }
    public address_component[] address_components { get; set; }
  }
  public class geometry
  {
    public string location_type { get; set; }
    public location location { get; set; }
  }
  public class location
  {
    public string lat { get; set; }
    public string lng { get; set; }
  }
  public class address_component
  {
    public string long_name { get; set; }
    public string short_name { get; set; }
    public string[] types { get; set; }
  }

  class GeoCode
  {
    /// <summary>
    /// Blocks the calling thread for the whole request; neither a network failure in DownloadString
    /// nor malformed JSON is caught here, so both reach the caller.
    /// </summary>
    public static GoogleGeoCodeResponse Address(string Address)
    {
      // Create Request URL
      string url = $"http://maps.google.com/maps/api/geocode/json?address={WebUtility.UrlEncode(Address)}&sensor=false";
      // Download Json
      string jsonResult;
      using (WebClient client = new WebClient())
      {
        jsonResult = client.DownloadString(url);
      }
      // Convert Json to class
      var ser = new JavaScriptSerializer();
      return ser.Deserialize<GoogleGeoCodeResponse>(jsonResult);
    }
  }
} //namespace
