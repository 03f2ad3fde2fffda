//------------------------------------------------------------------------------
// Web-reference proxy of the vendor's licensing web service, with the one call the custom
// actions make. The address comes from the setting
// ManagedCustomActions_LicensingWebService_LicensingWebService.
//------------------------------------------------------------------------------

namespace ManagedCustomActions.LicensingWebService {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="LicensingWebServiceSoap", Namespace="http://tempuri.org/")]
    public partial class LicensingWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Each new proxy takes its address from the application settings, so the server it calls
        /// is chosen by configuration rather than by code.
        /// </summary>
        public LicensingWebService() {
            this.Url = global::ManagedCustomActions.Properties.Settings.Default.ManagedCustomActions_LicensingWebService_LicensingWebService;
        }
        
        /// <summary>
        /// The SOAP action, namespaces and wrapped literal style must match the service's
        /// description; the request body is one Deactivate element holding userName and
        /// certThumbprintHash as child elements.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Deactivate", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void Deactivate(string userName, string certThumbprintHash) {
            // The call is synchronous and returns nothing; a SOAP fault from the server surfaces
            // as an exception thrown here.
            this.Invoke("Deactivate", new object[] {
                        userName,
                        certThumbprintHash});
        }
    }
}
