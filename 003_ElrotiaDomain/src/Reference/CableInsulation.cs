namespace Elrotia.Domain.Reference;

public enum CableInsulation { Pvc, Xlpe, HalogenFree }

public enum CableArmor { None, Tapes, Wires }
