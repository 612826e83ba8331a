/*
 * Declares the three license states: trial, licensed and expired.
 */
using System.Net.Http;
using System.Security.Cryptography;
using BouncyCastle = Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Obbenex.Services;

public enum LicenseKind { Trial, Licensed, Expired }
