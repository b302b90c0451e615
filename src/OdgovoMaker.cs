using System;
using System.Collections.Generic;
using System.Numerics;

namespace ZenvoZa
{
    public partial class OdgovoMaker
    {

    }
}
