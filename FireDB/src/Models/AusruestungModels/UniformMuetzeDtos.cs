/*
 * Declares Read, Create and Update types for seven Ausgeh-Uniform garment kinds, Muetze through
 * Dienstgrad, each an empty subclass of the shared uniform bases. The Read types inherit
 * DisplayText and ZugewiesenAnText from AusgehUniformReadBase, so every kind lists and labels its
 * items the same way. A change to any base reaches all seven kinds.
 */
namespace FireDB.Models.AusruestungModels
{
    /// <summary>
    /// Nothing in these subclasses sets uniformkleidung_typ, so each instance carries whatever
    /// category the payload gives.
    /// </summary>
    public class UniformMuetzeReadDto : AusgehUniformReadBase { }
    public class UniformMuetzeCreateDto : AusgehUniformCreateBase { }
    public class UniformMuetzeUpdateDto : AusgehUniformUpdateBase { }


    public class UniformJackeReadDto : AusgehUniformReadBase { }
    public class UniformJackeCreateDto : AusgehUniformCreateBase { }
    public class UniformJackeUpdateDto : AusgehUniformUpdateBase { }


    public class UniformHemdReadDto : AusgehUniformReadBase { }
    public class UniformHemdCreateDto : AusgehUniformCreateBase { }
    public class UniformHemdUpdateDto : AusgehUniformUpdateBase { }


    public class UniformHoseReadDto : AusgehUniformReadBase { }
    public class UniformHoseCreateDto : AusgehUniformCreateBase { }
    public class UniformHoseUpdateDto : AusgehUniformUpdateBase { }


    public class UniformHandschuheReadDto : AusgehUniformReadBase { }
    public class UniformHandschuheCreateDto : AusgehUniformCreateBase { }
    public class UniformHandschuheUpdateDto : AusgehUniformUpdateBase { }


    public class UniformSchuheReadDto : AusgehUniformReadBase { }
    public class UniformSchuheCreateDto : AusgehUniformCreateBase { }
    public class UniformSchuheUpdateDto : AusgehUniformUpdateBase { }

    public class UniformDienstgradReadDto : AusgehUniformReadBase { }
    public class UniformDienstgradCreateDto : AusgehUniformCreateBase { }
    public class UniformDienstgradUpdateDto : AusgehUniformUpdateBase { }
}
