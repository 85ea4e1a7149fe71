/*
 * Declares Read, Create and Update types for seven Dienst garment kinds, from Muetze to
 * Dienstgrad, each an empty subclass of the matching shared base. The kinds differ only by type,
 * so a change to DienstReadBase, DienstCreateBase or DienstUpdateBase alters all seven at once. A
 * new kind needs only three more empty subclasses.
 */
namespace FireDB.Models.AusruestungModels
{
    public class DienstMuetzeReadDto : DienstReadBase { }
    public class DienstMuetzeCreateDto : DienstCreateBase { }
    public class DienstMuetzeUpdateDto : DienstUpdateBase { }


    public class DienstJackeReadDto : DienstReadBase { }
    public class DienstJackeCreateDto : DienstCreateBase { }
    public class DienstJackeUpdateDto : DienstUpdateBase { }


    public class DienstHemdReadDto : DienstReadBase { }
    public class DienstHemdCreateDto : DienstCreateBase { }
    public class DienstHemdUpdateDto : DienstUpdateBase { }


    public class DienstHoseReadDto : DienstReadBase { }
    public class DienstHoseCreateDto : DienstCreateBase { }
    public class DienstHoseUpdateDto : DienstUpdateBase { }


    public class DienstHandschuheReadDto : DienstReadBase { }
    public class DienstHandschuheCreateDto : DienstCreateBase { }
    public class DienstHandschuheUpdateDto : DienstUpdateBase { }


    public class DienstSchuheReadDto : DienstReadBase { }
    public class DienstSchuheCreateDto : DienstCreateBase { }
    public class DienstSchuheUpdateDto : DienstUpdateBase { }
    public class DienstDienstgradReadDto : DienstReadBase { }
    public class DienstDienstgradCreateDto : DienstCreateBase { }
    public class DienstDienstgradUpdateDto : DienstUpdateBase { }
}
