/*
 * Holds the JSON reply of an IP geolocation lookup as public fields on a serializable struct, so
 * JsonUtility.FromJson can fill each one whose name matches a JSON key. In the shown code, the
 * login handler reads only country_code from it, to pick the user's CountryCode.
 */
using System;

[Serializable]
public struct IP_Info
{
    public string ip;
    public bool succes;
    public string type;
    public string continent;
    public string continent_code;
    public string country;
    public string country_code;
    public string country_flag;
    public string country_phone;
    public string country_neighbours;
    public string region;
    public string city;
    public float? latitude;
    public float? longitude;
    public string asn;
    public string org;
    public string isp;
    public string timezone;
    public string timezone_name;
    public int? timezone_dstOffset;
    public int? timezone_gmtOffset;
    public string timezone_gmt;
    public string currency;
    public string currency_code;
    public string currency_symbol;
    public float? currency_rates;
    public string currency_plural;
    public int completed_requests;
}
