/*
 * Bundles the application's data stores into one object, so consumers can take a single dependency
 * instead of many. Each store arrives through the constructor and is exposed as a get-only
 * property, grouped under the FELIS, ERTL and AVE markers. The constructor rejects any null
 * argument with an ArgumentNullException naming that parameter. A missing store therefore fails
 * when the hub is built rather than when it is first used. The hub adds no behaviour of its own
 * beyond these references.
 */
using System.Net.Http.Json;

namespace FireDB.Services;

/// <summary>
/// Holds exactly nineteen store references: two catalog stores, seven Uniform stores, seven Dienst
/// stores, and the Ausruestung, Items and Waschmaschine stores.
/// </summary>
public sealed class StoresHub
{
    // FELIS
    public AusruestungKatalogStore AusruestungKatalog { get; }
    public SchutzKatalogStore SchutzKatalog { get; }
    public UniformMuetzeStore UniformMuetze { get; }
    public UniformDienstgradStore UniformDienstgrad { get; }
    public UniformJackeStore UniformJacke { get; }
    public UniformHemdStore UniformHemd { get; }
    public UniformHandschuheStore UniformHandschuhe { get; }
    public UniformHoseStore UniformHose { get; }
    public UniformSchuheStore UniformSchuhe { get; }
    public DienstMuetzeStore DienstMuetze { get; }
    public DienstDienstgradStore DienstDienstgrad { get; }
    public DienstJackeStore DienstJacke { get; }
    public DienstHemdStore DienstHemd { get; }
    public DienstHandschuheStore DienstHandschuhe { get; }
    public DienstHoseStore DienstHose { get; }
    public DienstSchuheStore DienstSchuhe { get; }
    public AusruestungStore Ausruestung { get; }

    // ERTL
    public ItemsStore Items { get; }

    // AVE
    public WaschmaschineStore Waschmaschine { get; }


    /// <summary>
    /// When a container builds the hub, every parameter type must be registered, or resolution
    /// fails before this body runs. When built by hand, the seven Uniform and seven Dienst
    /// parameters all have distinct types, so swapping two of them does not compile.
    /// </summary>
    public StoresHub(
        AusruestungKatalogStore ausruestungKatalog,
        SchutzKatalogStore schutzKatalog,
        UniformMuetzeStore uM, UniformDienstgradStore uD, UniformJackeStore uJ, UniformHemdStore uH, UniformHandschuheStore uHs, UniformHoseStore uHo, UniformSchuheStore uS,
        DienstMuetzeStore dM, DienstDienstgradStore dD, DienstJackeStore dJ, DienstHemdStore dH, DienstHandschuheStore dHs, DienstHoseStore dHo, DienstSchuheStore dS,
        AusruestungStore ausruestung,
        ItemsStore items,
        WaschmaschineStore waschmaschine)
    {
        // The checks run one at a time in declaration order, so the first null argument decides
        // which name the exception reports. For example, if both uH and dS are null, the message
        // names uH.
        AusruestungKatalog = ausruestungKatalog ?? throw new ArgumentNullException(nameof(ausruestungKatalog));
        SchutzKatalog = schutzKatalog ?? throw new ArgumentNullException(nameof(schutzKatalog));
        UniformMuetze = uM ?? throw new ArgumentNullException(nameof(uM));
        UniformDienstgrad = uD ?? throw new ArgumentNullException(nameof(uD));
        UniformJacke = uJ ?? throw new ArgumentNullException(nameof(uJ));
        UniformHemd = uH ?? throw new ArgumentNullException(nameof(uH));
        UniformHandschuhe = uHs ?? throw new ArgumentNullException(nameof(uHs));
        UniformHose = uHo ?? throw new ArgumentNullException(nameof(uHo));
        UniformSchuhe = uS ?? throw new ArgumentNullException(nameof(uS));
        DienstMuetze = dM ?? throw new ArgumentNullException(nameof(dM));
        DienstDienstgrad = dD ?? throw new ArgumentNullException(nameof(dD));
        DienstJacke = dJ ?? throw new ArgumentNullException(nameof(dJ));
        DienstHemd = dH ?? throw new ArgumentNullException(nameof(dH));
        DienstHandschuhe = dHs ?? throw new ArgumentNullException(nameof(dHs));
        DienstHose = dHo ?? throw new ArgumentNullException(nameof(dHo));
        DienstSchuhe = dS ?? throw new ArgumentNullException(nameof(dS));
        Ausruestung = ausruestung ?? throw new ArgumentNullException(nameof(ausruestung));
        Items = items ?? throw new ArgumentNullException(nameof(items));
        // After this last check every property is non-null, and because the properties are
        // get-only they stay that way for the hub's lifetime.
        Waschmaschine = waschmaschine ?? throw new ArgumentNullException(nameof(waschmaschine));
    }
}
