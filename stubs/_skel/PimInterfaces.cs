// Stand-in skeleton (temporary): empty types placed where the driver looks for them.
using System;

namespace Agilent.ObtPhysics
{
    public class LatchDef { }
}
