// Stand-in for the maker's DORVETRO.PKEY library: the property-key factory that Utils hands to
// DORVETRO.CM before every device query.
namespace DORVETRO.PKEY
{
    public static class PropertyKey
    {
        public static DORVETRO.CM.PropertyKeyFactory DORVETROFactory { get; } = new DORVETRO.CM.PropertyKeyFactory();
    }
}
