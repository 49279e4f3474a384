/*
 * Declares an IdObject subclass that adds no members of its own.
 */
using NHibernate;
using NHibernate.Criterion;
namespace ValdeRo.Model.NH
{
    public class Braintree : IdObject
    {
    }
}
