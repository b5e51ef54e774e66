/*
 * Base object that stamps itself with a new Guid when constructed and can write each entry
 * Utils.Util.GetPropertyInfo returns for it to the debug log.
 */
using System;

namespace welveTo
{
    public class BaseDO : Utils.IGId
    {
        protected string id;
        protected ILogger log = null;

        public System.Guid GID { get; }

        public BaseDO(ILogger log)
        {
            // GID is get-only, so it stays fixed for the object's lifetime.
            this.GID = System.Guid.NewGuid();

            this.log = log;
        }

        protected void DumpLog()
        {
            foreach (var p in Utils.Util.GetPropertyInfo(this, null))
            {
                log.Debug(p);
            }
        }
    }
}
