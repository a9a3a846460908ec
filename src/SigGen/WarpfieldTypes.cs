/*
 * Declares two Int32-backed enums for source states and events; each closing Count equals its
 * preceding members (4 and 8).
 */
using System;

namespace Agilent.ObtPhysics.SigGen
{
    enum SourceState: Int32
    {
        Idle,
        InNonCSMode,
        InCSMode,
        EndOfCS,
        Count
    }
    enum SourceEvent : Int32
    {
        StartCS,
        CSStatus,
        StopActivity,
        KillThread,
        SWTrigger,
        TriggerStateChanged,
        ArmEvent,
        UserEvent2,
        Count
    }
}
