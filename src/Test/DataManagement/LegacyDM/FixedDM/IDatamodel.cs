/*
 * Declares a contract that loads kernel, client and implementation location sets and hands out a
 * pair of Access instances.
 */
using torneTec.EIF;
using TorneTec.Hbc.Data;
using System.Collections.Generic;

namespace torneTec.EIF.Datamanager.Palladion
{
    public interface IDatamodel
    {
        void LoadKernel(IEnumerable<Location> locations);
        void LoadClient(IEnumerable<Location> locations);
        void LoadImplementation(IEnumerable<Location> locations);
        /// <summary>
        /// Returns both instances through out parameters, so one call yields the kernel and
        /// management pair together.
        /// </summary>
        void GetNewDataModelInstance(out Access dataKernel, out Access dataManagement);
    }
}
