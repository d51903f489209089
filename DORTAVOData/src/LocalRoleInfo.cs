using System;
namespace DORTAVO.Data
{

    /// <summary>
    /// One role of a product; it travels with the product inside the serialized access token.
    /// </summary>
    [Serializable()]
    public class LocalRoleInfo
    {
        public LocalRoleInfo()
        {    }
	}
}
