using System.Collections.Generic;

namespace DradaTo.AUtils
{
    /// <summary>
    /// The adapter and gateway that route_prepare found, and how route_Add must add the route.
    /// </summary>
    public class StateNet
    {
        public bool bOsXp;
        public string ifGateway;
        public int iMetric;
        public int ifId;
    }

    public class StateApp
    {
        public ANet_endp_bulk endp_bulk;
    }

    /// <summary>
    /// The endpoints, read with XmlSerializer from endp_bulk.xml beside the program.
    /// </summary>
    public class ANet_endp_bulk
    {
        public List<ANet_endp_one> list_endpoint = new List<ANet_endp_one>();
    }

    public class ANet_endp_one
    {
        public string sip;
        public string saddr;
        public bool isactive;
    }

    /// <summary>
    /// One row of the "route PRINT" table. aaferror is empty when all five fields parsed.
    /// </summary>
    public class xosrout
    {
        public string aaferror;
        public string aasrc;
        public string NetxDest;
        public string NetxMask;
        public string Gateway;
        public string Interface;
        public int Metric;
    }
}
