/*
 * Groups the inputs for generating a prototype into one mutable object: an optional prototype and
 * file name, several boolean switches, an optional NHibernate session, a package id string and an
 * optional file version.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using NHibernate;

namespace zalledor.Models;

public class GeneratePrototypeOptions
{
    public Prototype? PrototypeToAdd { get; set; }
    public String? PrototypeFileName { get; set; }
    public Boolean FromQuaratiaRp { get; set; }
    public Boolean IsPrototypeCreate { get; set; }
    public ISession? Session { get; set; }
    public Boolean IsCustomLoginPrototype { get; set; }
    public Boolean GenerateBasicLinks { get; set; }
    public String? PrototypeConfigPkgId { get; set; }
    public Int32? FileVersionOverride { get; set; }
}
