using System;

namespace ObveTro
{
	class Register
	{
		/// <summary>
		/// True only for the registration code of this product.
		/// </summary>
		public static bool CheckCode(int code)
		{
			return code == RegistryManager.RegCode;
		}
	}
}
