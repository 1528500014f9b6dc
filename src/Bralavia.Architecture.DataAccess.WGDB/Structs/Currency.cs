using System;

namespace Bralavia.Architecture.DataAccess.WGDB.Structs
{
  //
  // An amount of money, kept as a decimal
  //
  public struct Currency
  {
    private Decimal _mValue;

    public static explicit operator Currency(Decimal value)
    {
      Currency _currency;

      _currency._mValue = value;

      return _currency;
    }

    public static explicit operator Decimal(Currency value)
    {
      return value._mValue;
    }
  } // Currency
}
