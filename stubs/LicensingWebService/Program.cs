// Stand-in for the vendor's licensing web service. It stands in for a licence server, so it grants
// nothing: each SOAP Deactivate is printed with the userName and certThumbprintHash it carried and
// refused with a SOAP fault.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace LicensingWebService
{
    static class Program
    {
        private const string Fault =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault>" +
            "<faultcode>soap:Server</faultcode><faultstring>Deactivation refused</faultstring>" +
            "</soap:Fault></soap:Body></soap:Envelope>";

        /// <summary>
        /// Usage: LicensingWebService.exe http://127.0.0.1:PORT/PATH/
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LicensingWebService.exe http://127.0.0.1:PORT/PATH/");
                return 1;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    var deactivate = XDocument.Load(context.Request.InputStream).Descendants()
                        .FirstOrDefault(e => e.Name.LocalName == "Deactivate");
                    if (deactivate == null)
                        Console.WriteLine("Refused a request that is not Deactivate");
                    else
                        Console.WriteLine(string.Format("Deactivate userName={0} certThumbprintHash={1}",
                            Field(deactivate, "userName"), Field(deactivate, "certThumbprintHash")));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Refused an unreadable request: " + ex.Message);
                }

                var body = Encoding.UTF8.GetBytes(Fault);
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string Field(XElement call, string name)
        {
            var field = call.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return field == null ? "" : field.Value;
        }
    }
}
