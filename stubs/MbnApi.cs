// Stand-in for the COM objects of Windows' mobile broadband service (MbnInterfaceManager,
// MbnConnectionProfileManager and MbnConnectionManager). There is no COM and no such service
// here: each one reports that no modem is attached.
using System;

namespace MbnApi
{
    public class MbnInterfaceManager : IMbnInterfaceManager
    {
        void IMbnInterfaceManager._VtblGap1_1() { }

        public Array GetInterfaces()
        {
            return new IMbnInterface[0];
        }
    }

    public class MbnConnectionProfileManager : IMbnConnectionProfileManager
    {
        public Array GetConnectionProfiles(IMbnInterface mbnInterface)
        {
            return new IMbnConnectionProfile[0];
        }
    }

    public class MbnConnectionManager : IMbnConnectionManager
    {
        void IMbnConnectionManager._VtblGap1_1() { }

        public Array GetConnections()
        {
            return new IMbnConnection[0];
        }
    }
}
