/*
 * Delegate type taking certificate information and a variable name, returning nothing.
 */
namespace com.garmevan.console.common;

public delegate void CertVariableMapper(CertificateInformation info, string var);
