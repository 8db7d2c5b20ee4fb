namespace Workload.WorkloadService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="WorkloadSoap", Namespace="http://tempuri.org/")]
    public partial class Workload : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetWorkloadOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetManifestOperationCompleted;
        
        /// <remarks/>
        public event GetWorkloadCompletedEventHandler GetWorkloadCompleted;
        
        /// <remarks/>
        public event GetManifestCompletedEventHandler GetManifestCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetWorkload", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetWorkload(string user, string domain, string machine, string os, string lang) {
            object[] results = this.Invoke("GetWorkload", new object[] {
                        user,
                        domain,
                        machine,
                        os,
                        lang});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetWorkloadAsync(string user, string domain, string machine, string os, string lang) {
            if ((this.GetWorkloadOperationCompleted == null)) {
                this.GetWorkloadOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetWorkloadOperationCompleted);
            }
            this.InvokeAsync("GetWorkload", new object[] {
                        user,
                        domain,
                        machine,
                        os,
                        lang}, this.GetWorkloadOperationCompleted, null);
        }
        
        private void OnGetWorkloadOperationCompleted(object arg) {
            if ((this.GetWorkloadCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetWorkloadCompleted(this, new GetWorkloadCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetManifest", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetManifest(string productID, string version, string guid) {
            object[] results = this.Invoke("GetManifest", new object[] {
                        productID,
                        version,
                        guid});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetManifestAsync(string productID, string version, string guid) {
            if ((this.GetManifestOperationCompleted == null)) {
                this.GetManifestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetManifestOperationCompleted);
            }
            this.InvokeAsync("GetManifest", new object[] {
                        productID,
                        version,
                        guid}, this.GetManifestOperationCompleted, null);
        }
        
        private void OnGetManifestOperationCompleted(object arg) {
            if ((this.GetManifestCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetManifestCompleted(this, new GetManifestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
    }
}
