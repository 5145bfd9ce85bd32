// Stand-in for the Windows COM interop type ActiveDs.IADsUser (Active DS type library), which is
// not published as a package; only the member this project reads. No object here implements it.
using System;

namespace ActiveDs
{
	public interface IADsUser
	{
		DateTime PasswordExpirationDate { get; }
	}
}
