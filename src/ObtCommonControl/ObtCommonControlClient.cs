namespace Agilent.ObtPhysics.ObtCommonControl {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class ObtCommonControlClient : System.ServiceModel.DuplexClientBase<global::IObtCommonControl>, global::IObtCommonControl {
        
        public ObtCommonControlClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public bool GetAvailability(out string initStatus, Agilent.ObtPhysics.ObtCommonControl.ModuleType module) {
            return base.Channel.GetAvailability(out initStatus, module);
        }
        
        public bool GetInfo(out string value, Agilent.ObtPhysics.ObtCommonControl.ModuleType module, string property) {
            return base.Channel.GetInfo(out value, module, property);
        }
        
        public bool ChassisSetMaxRPMTemperature(int maxRPGTemperature) {
            return base.Channel.ChassisSetMaxRPMTemperature(maxRPGTemperature);
        }
        
        public bool ChassisSetupMimoConfiguration(int[] moduleList, bool isMaster, int slot, bool isBBG) {
            return base.Channel.ChassisSetupMimoConfiguration(moduleList, isMaster, slot, isBBG);
        }
        
        public bool ConfigureTemperatureMonitor(int period) {
            return base.Channel.ConfigureTemperatureMonitor(period);
        }
    }
}
