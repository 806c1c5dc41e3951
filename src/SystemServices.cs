/*
 * Supplies Teigha system services and activates the library with the licence strings when
 * constructed.
 */
using Teigha.Core;

namespace AldaVio.ODA
{
    internal class SystemServices : Teigha.Core.RxSystemServicesImpl
    {
        public SystemServices() : base()
        {
            Teigha.Core.Globals.odActivate(ActivationData.userInfo, ActivationData.userSignature);
        }
    }
}
