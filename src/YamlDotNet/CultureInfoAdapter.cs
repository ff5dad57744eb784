/*
 * A culture that takes its identity from a base culture's LCID but answers every format request
 * from a separate provider.
 */
using System;
using System.Globalization;

namespace YamlDotNet
{
    internal sealed class CultureInfoAdapter : CultureInfo
    {
        private readonly IFormatProvider provider;

        public CultureInfoAdapter(CultureInfo baseCulture, IFormatProvider provider) : base(baseCulture.LCID)
        {
            this.provider = provider;
        }

        public override object? GetFormat(Type? formatType) => provider.GetFormat(formatType);
    }
}
