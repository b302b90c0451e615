/*
 * Pairs a request model with its response model; both properties start as new instances, so they
 * are non-null by default.
 */
using System;

namespace ZenvoZa
{
    public class AuditDataModel
    {
        public FRacunModel request { get; set; } = new FRacunModel();
        public OdgovorModel result { get; set; } = new OdgovorModel();
    }
}
