/*
 * Reads five command-line values, takes the current time from the Date header of a web response,
 * and sends the values plus that time as one query string to a licence web service. The reply has
 * its <br> tags turned into line breaks and is printed. If it holds the maximum-activations
 * message the program prints an error and stops; otherwise it prints COMPLETED with the fifth
 * argument. Any exception on this path ends the run with an ERROR line instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

namespace license_client
{
    class Program
    {
        // LICENSE_CLIENT_HOST (such as http://127.0.0.1:8080), when set, stands in for the licence server and the time sites
        static readonly string s_host = Environment.GetEnvironmentVariable("LICENSE_CLIENT_HOST");

        static void Main(string[] args)
        {
            string f_app_vendor = String.Empty;
            string f_app_name = String.Empty;
            string f_app_version = String.Empty;
            string f_app_data1 = String.Empty;
            string f_app_data2 = String.Empty;

            try
            {
                // With fewer than five arguments these reads throw IndexOutOfRangeException, which
                // the catch below reports.
                f_app_vendor = args[0];
                f_app_name = args[1];
                f_app_version = args[2];
                f_app_data1 = args[3];
                f_app_data2 = args[4];

                // Set before any request, so the HTTPS time sites are reached over TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                DateTime l_time_web;
                l_time_web = GetTimeFromWeb();

                Console.WriteLine("Date: " + l_time_web.ToString("MM-dd-yyyy H:mm:ss"));


                string l_web_service_file = "/manag_lic_dbase/manag_lic_dbase.asp";
                string l_web_address = (s_host ?? "http://www.license-vendor.example") + l_web_service_file;
                // Fields are joined with '+', and the time uses the same format as the console
                // line, such as "06-20-2011 13:28:20"; its space later becomes %20.
                string l_url_args = f_app_vendor + "+" + f_app_name + "+" + f_app_version + "+" + l_time_web.ToString("MM-dd-yyyy H:mm:ss") + "+" + f_app_data1 + "+" + f_app_data2;
                string l_response = GetHttpResponse(l_web_address, l_url_args);

                l_response = l_response.Replace("<br>", "\r\n");
               
                Console.WriteLine("web_address: " + l_web_address + "\r\nurl_args: " + l_url_args + "\r\n\r\nresponse:\r\n" + l_response);

                string l_max_users_activations_reached = "THE MAX NUMBER OF ACTIVATIONS HAS EXCEEDED. Please contact your vendor tech support";
                // Only this exact text is recognised, and any other reply falls through to
                // COMPLETED.
                if (l_response.Contains(l_max_users_activations_reached))
                {
                    Console.WriteLine("ERROR: " + l_max_users_activations_reached);                    
                    return;                    
                }

            }
            catch (Exception ex)
            {
                // Network failures, a failed time lookup and missing arguments all end here, and
                // the return skips the COMPLETED line.
                Console.WriteLine("ERROR: " + ex.GetType().ToString() + " - " + ex.Message);
                
                return;
            }



            Console.WriteLine("COMPLETED: " + f_app_data2);

        }

        private static string GetHttpResponse(string f_web_address, string f_url_args)
        {
            // Spaces are the only characters encoded, and other characters pass into the URL as
            // given.
            f_url_args = f_url_args.Replace(" ", "%20");
            var url = f_web_address;
            if (f_url_args.Length > 0)
            {
                url = url + "?" + f_url_args;
            }

            Console.WriteLine("Request: " + url);

            var request = WebRequest.Create(url);
            request.Method = "GET";

            // GetResponse throws WebException on an HTTP error status, so a failing server reaches
            // Main as an exception rather than as a body.
            using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static DateTime GetTimeFromWeb()
        {
            var webAddresses = new List<string>();
            
            webAddresses.Add("https://www.google.com");
            webAddresses.Add("https://it.yahoo.com");
            webAddresses.Add("https://it-it.facebook.com");
            // When the override is set the list is replaced, so only that host is asked for the
            // time.
            if (s_host != null)
            {
                webAddresses = new List<string> { s_host };
            }
            

            // Addresses are tried in order, and the first whose Date header parses wins. A failure
            // logs the exception type and moves on to the next address.
            foreach (string webAddress in webAddresses)
            {

                try
                {
                    var request = WebRequest.Create(webAddress);

                    var response = request.GetResponse();

                    var headers = response.Headers;


                    //The 'headers' object contains date and time information,
                    //for eg: Date: Mon, 20 Jun 2011 11:28:20 GMT

                    var todaysDates = headers.GetValues("date")[0];

                    var dateTimeInfo = System.Globalization.DateTimeFormatInfo.InvariantInfo;

                    // "Mon, 20 Jun 2011 11:28:20 GMT" parses to 11:28:20, and the next line moves
                    // it to 13:28:20.
                    var theDateTime = DateTime.ParseExact(todaysDates, "ddd, dd MMM yyyy HH:mm:ss 'GMT'", dateTimeInfo);
                    theDateTime = theDateTime.AddHours(2);
                    
                    return theDateTime;

                }
                catch (Exception mysuberr)
                {
                    Console.WriteLine("GetTimeFromWeb: " + mysuberr.GetType().ToString());
                }

            }

            // Reached only when every address failed, and Main's catch prints this message.
            throw new Exception("Could not contact servers, please connect to internet");


        }


    }
}
