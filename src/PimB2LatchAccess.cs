/*
 * Maps a latch definition onto a module service, so that locking, reading and writing a latch go
 * to a named register, a bit field inside a register, or a software latch, depending on the
 * definition's latch type. The Lock getter queries the service and refreshes the cached m_Lock,
 * while the setter pushes the new state and updates the cache. Set looks only at that cache, so a
 * write is skipped whenever the last known state was locked. Unknown latch types read as unlocked
 * with value zero, and buffer transfers never move data.
 */
using System;
using Agilent.ModularInstruments;
using System.Threading;

using Agilent.ObtPhysics.ModuleDriver.Common;
using Agilent.ObtPhysics.ModuleDriver;

namespace Agilent.ObtPhysics
{
    public class PimB2LatchAccess : LatchBase
    {
        /// <summary>
        /// Module whose Service carries every register, field and software-latch operation made for
        /// this latch.
        /// </summary>
        IModule m_module;
        public PimB2LatchAccess(LatchDef ld, IModule module)
            : base(ld)
        {
            m_module = module;
        }
        public override bool Lock
        {
            get
            {
                bool ret;
                switch (m_LatchDef.LatchType)
                {
                    case LatchType.Register:
                        ret = m_module.Service.RegisterLockedByName(m_LatchDef.GroupName, m_LatchDef.RegisterName);
                        break;
                    case LatchType.BitField:
                        ret = m_module.Service.FieldLocked(m_LatchDef.GroupName, m_LatchDef.RegisterName, m_LatchDef.BitFieldName);
                        break;
                    case LatchType.Software:
                        ret = m_module.Service.GetSoftwareLatchLockStatus(m_LatchDef.Name);
                        break;
                    default:
                        ret = false;
                        break;
                }
                // Caching the queried state lets a later Set see the lock status reported by the
                // service; without a read here, m_Lock reflects only the last setter call.
                m_Lock = ret;
                return m_Lock;
            }

            set
            {
                IModuleService service = m_module.Service;
                switch (m_LatchDef.LatchType)
                {
                    case LatchType.Register:
                        if (value)
                            service.LockRegisterByName(m_LatchDef.GroupName, m_LatchDef.RegisterName);
                        else
                            service.UnlockRegisterByName(m_LatchDef.GroupName, m_LatchDef.RegisterName);
                        m_Lock = value;
                        break;
                    case LatchType.BitField:
                        if (value)
                            service.LockField(m_LatchDef.GroupName, m_LatchDef.RegisterName, m_LatchDef.BitFieldName);
                        else
                            service.UnlockField(m_LatchDef.GroupName, m_LatchDef.RegisterName, m_LatchDef.BitFieldName);
                        m_Lock = value;
                        break;
                    case LatchType.Software:
                        service.SetSoftwareLatchLockStatus(m_LatchDef.Name, value);
                        m_Lock = value;
                        break;
                    default:
                        //dont set m_Lock
                        break;
                }
            }
        }
        public override UInt64 Value
        {
            get
            {
                UInt64 val;
                switch (m_LatchDef.LatchType)
                {
                    case LatchType.Register:
                        val = (UInt64)m_module.Service.ReadRegisterByName(m_LatchDef.GroupName, m_LatchDef.RegisterName);
                        break;
                    case LatchType.BitField:
                        val = (UInt64)m_module.Service.ReadField(m_LatchDef.GroupName, m_LatchDef.RegisterName, m_LatchDef.BitFieldName);
                        break;
                    case LatchType.Software:
                        val = (UInt64)m_module.Service.ReadSoftwareLatchValue(m_LatchDef.Name);
                        break;
                    default:
                        val = 0;
                        break;
                }
                return val;
            }
        }

        public override bool Set(UInt64 value)
        {
            // The check uses the cached m_Lock, not a fresh query, and a locked latch reports
            // success without writing, so a skipped write and a performed write both return true.
            if (m_Lock)
                return true;
            // Unknown latch types match no case, write nothing and still return true.
            switch (m_LatchDef.LatchType)
            {
                case LatchType.Register:
                    // The value is cast to Int64 for the service; in the default unchecked context
                    // a value above Int64.MaxValue arrives as a negative number with the same
                    // bits.
                    m_module.Service.WriteRegisterByName(m_LatchDef.GroupName, m_LatchDef.RegisterName, (Int64)value, true);
                    break;
                case LatchType.BitField:
                    m_module.Service.WriteField(
                        m_LatchDef.GroupName, m_LatchDef.RegisterName, m_LatchDef.BitFieldName, (Int64)value);
                    break;
                case LatchType.Software:
                    m_module.Service.WriteSoftwareLatchValue(m_LatchDef.Name, (Int64)value, true);
                    break;
            }
            return true;
        }
        public override bool Set(UInt64[] buffer)
        {
            // currently not supported
            if (m_Lock)
                return true;

            // Returns true when locked, matching Set(UInt64), but false otherwise, so an unlocked
            // caller learns that no transfer took place.
            return false;
        }
        public override bool Get(UInt64[] buffer)
        {
            // currently not supported
            return false;
        }
    }
}
