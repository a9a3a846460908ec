namespace Agilent.ObtPhysics.ReferenceControl {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class ReferenceControlClient : System.ServiceModel.DuplexClientBase<global::IReferenceControl>, global::IReferenceControl {
        
        public ReferenceControlClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public bool OpenSession(string address) {
            return base.Channel.OpenSession(address);
        }
        
        public void CloseSession() {
            base.Channel.CloseSession();
        }
        
        /// <summary>
        /// Subscribes the client to reference status changes.
        /// </summary>
        public void SubscribeStatusChanged() {
            base.Channel.SubscribeStatusChanged();
        }
        
        /// <summary>
        /// Unsubscribes the client from reference status changes.
        /// </summary>
        public void UnsubscribeStatusChanged() {
            base.Channel.UnsubscribeStatusChanged();
        }
        
        /// <summary>
        /// Subscribes the named client to reference status changes.
        /// </summary>
        public void SubscribeStatusChangedEx(string subName) {
            base.Channel.SubscribeStatusChangedEx(subName);
        }
        
        /// <summary>
        /// Unsubscribes the named client from reference status changes.
        /// </summary>
        public void UnsubscribeStatusChangedEx(string subName) {
            base.Channel.UnsubscribeStatusChangedEx(subName);
        }
        
        /// <summary>
        /// Sets the reference (source and frequency).
        /// </summary>
        public bool SetReference(Agilent.ObtPhysics.ReferenceControl.FreqReferenceType referenceSource, double externalFrequency) {
            return base.Channel.SetReference(referenceSource, externalFrequency);
        }
        
        /// <summary>
        /// Gets information about the reference.
        /// </summary>
        public Agilent.ObtPhysics.ReferenceControl.ReferenceStatusEventArgs GetReferenceStatus() {
            return base.Channel.GetReferenceStatus();
        }
        
        /// <summary>
        /// Gets information about the Reference Control hardware.
        /// </summary>
        public Agilent.ObtPhysics.ReferenceControl.ReferenceHardwareInfo GetHardwareInfo() {
            return base.Channel.GetHardwareInfo();
        }
        
        public bool ProgramFpga(string file, bool plugin) {
            return base.Channel.ProgramFpga(file, plugin);
        }
    }
}
