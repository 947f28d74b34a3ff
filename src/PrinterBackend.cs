/*
 * Output destination kinds for printers, and the print modes that can be selected.
 */
namespace WelbeRix;

/// <summary>
/// プリンタ出力先の種類と印刷モード。
/// </summary>
public enum PrinterKind { Windows, EscPosLan, EscPosCom }

public enum PrinterMode { Auto, Windows, EscPosLan, None, EscPosCom }
