/*
 * Supplies no request defaults: every call returns a new, empty dictionary, whatever the request.
 */
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor
{
    class NoDefaultsFactory : IRequestDefaultsFactory
    {
        public Dictionary<string, string> Get(string request)
        {
            return new Dictionary<string, string>();
        }
    }
}
