using System;
using System.ServiceModel;
using Agilent.ObtPhysics.ReferenceControl;
using Agilent.ObtPhysics.ObtCommonControl;

/// <summary>
/// SessionMode.Required means the binding must support sessions, and each session must open with
/// OpenSession and end with CloseSession.
/// </summary>
[ServiceContract(Namespace = "http://Agilent.Services.ReferenceControl", ConfigurationName = "IReferenceControl", CallbackContract = typeof(IReferenceControlCallback), SessionMode = SessionMode.Required)]
public interface IReferenceControl
{
    // must be first RPC in a session - no reentracy, must call CloseSession when done
    [OperationContract]
    bool OpenSession(string address);   // address ignored but needed to support multiple instances

    // must be last RPC in a session
    [OperationContract(IsOneWay = true, IsTerminating = true)]
    void CloseSession();

    // called if Server is reference control attached to plugin 
    // Async Events - Reference Control
    [OperationContract(IsOneWay = true)]
    void SubscribeStatusChanged();

    /// <summary>
    /// One-way, so the caller gets no result or fault back.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void UnsubscribeStatusChanged();

    // called if Server is reference control attached to plugin 
    // Async Events - Reference Control
    [OperationContract(IsOneWay=true)]
    void SubscribeStatusChangedEx(string subName);

    [OperationContract(IsOneWay = true)]
    void UnsubscribeStatusChangedEx(string subName);

    /// <summary>
    /// The external frequency is used with the external reference types.
    /// </summary>
    [OperationContract]
    bool SetReference(FreqReferenceType referenceSource, double externalFrequency);

    [OperationContract]
    ReferenceStatusEventArgs GetReferenceStatus();

    [OperationContract]
    ReferenceHardwareInfo GetHardwareInfo();

    /// <summary>
    /// The plugin flag chooses the plugin FPGA rather than the carrier FPGA.
    /// </summary>
    [OperationContract]
    bool ProgramFpga(string file, bool plugin);

}

/// <summary>
/// Callbacks arrive one-way, so a slow client does not hold up the service.
/// </summary>
public interface IReferenceControlCallback
{
    /// <summary>
    /// Reference Status Changed
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void StatusChanged(ReferenceStatusEventArgs eventArgs);
}

[ServiceContract(Namespace = "http://ObtPhysics.Services.CommonControl", ConfigurationName = "IObtCommonControl", CallbackContract = typeof(IObtCommonControlCallback), SessionMode = System.ServiceModel.SessionMode.Required)]
public interface IObtCommonControl
{
   /// <summary>
   /// Explicit Action names are part of the wire contract and must match on both ends.
   /// </summary>
   [OperationContract(Action = "http://ObtPhysics.Services.CommonControl/IObtCommonControl/GetAvailability", ReplyAction = "http://ObtPhysics.Services.CommonControl/IObtCommonControl/GetAvailabilityResponse")]
   [return: MessageParameter(Name = "available")]
   bool GetAvailability(out string initStatus, ModuleType module);
   [OperationContract]
   bool GetInfo(out string value, ModuleType module, string property);
   [OperationContract]
   bool ChassisSetMaxRPMTemperature(int maxRPGTemperature);
   [OperationContract]
   bool ChassisSetupMimoConfiguration(int[] moduleList, bool isMaster, int slot, bool isBBG);
   [OperationContract]
   bool ConfigureTemperatureMonitor(int period); // in seconds
}

public interface IObtCommonControlCallback
{
   /// <summary>
   /// One-way, so the service does not wait for the client to finish.
   /// </summary>
   [OperationContract(Action = "http://ObtPhysics.Services.CommonControl/IObtCommonControl/ModuleMessage", IsOneWay = true)]
   void ModuleMessage(ModuleType type, int messageID, string message);
}
