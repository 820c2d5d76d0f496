/*
 * Saves a chart to a file and loads it back. A file starts with the plain bytes 'T', 'X', 'V' and
 * a feature byte, then holds the chart's XML, gzip-compressed and then encrypted with Rijndael in
 * CBC mode under a password-derived key, as the feature bits say. Writing serializes the chart
 * into memory, loads it into an XmlDocument, optionally signs it with an RSA key from a named key
 * container together with a transient password element, and saves it through the compression and
 * encryption streams. Reading undoes those layers in reverse, verifies the signature and hands the
 * Root element to the chart. The static key-derivation settings must match on both sides, or files
 * can't be decrypted or verified.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.IO.Compression;
using ZedGraph;

namespace BranoRa {
  /// <summary>
  /// Static methods only; settings are shared static fields, and results such as the encryption and
  /// signature flags are written back onto the ChartData passed in.
  /// </summary>
  public class txv {
    #region .txv file structure members

    /// <summary>
    /// Format version stamped on saved charts; read warns when a file reports a higher one.
    /// </summary>
    private static int version = 1;

    /// <summary>
    /// Inputs to the password-to-key derivation used for both the encryption key and the signed
    /// password value; changing any of them makes existing files undecryptable and their signatures
    /// fail.
    /// </summary>
    private static string HashAlgorithm = "SHA1";
    private static string Salt = "81136279328052531";
    private static string InitialVector = "980708130645409716";
    private static int PasswordIterations = 3;
    /// <summary>
    /// Key length in bits, so 128 / 8 = 16 key bytes are derived.
    /// </summary>
    private static int KeySize = 128;

    /// <summary>
    /// Encryption password used by the overloads that take none, so files written that way decrypt
    /// with the matching read overload.
    /// </summary>
    private static string no_password = "password";

    /// <summary>
    /// Encrypt data in the .txv file.  If true, encrypt data after the header.
    /// Keep header readable to check for signature
    /// </summary>
    private static bool encrypt = true;
    /// <summary>
    /// Gzip the XML before it is encrypted; like encrypt, it only steers writing, since read
    /// follows the file's feature byte.
    /// </summary>
    private static bool compress = true;
    #endregion

    /// <summary>
    /// Bit 0 holds encrypt and bit 1 compress; shift binds tighter than OR, so true, true gives 1 |
    /// (1 &lt;&lt; 1) = 3 and false, true gives 2.
    /// </summary>
    private static byte GetFeatureByte(bool encrypt, bool compress) {
      byte feature = (byte)(Convert.ToByte(encrypt) | Convert.ToByte(compress) << 1);
      return feature;
    }

    /// <summary>
    /// Inverse of GetFeatureByte; bits above the lowest two are ignored, so 3 yields both true and
    /// 1 yields encrypt only.
    /// </summary>
    private static void GetFeatures(byte feature_byte, out bool file_encrypt, out bool file_compress) {
      if (((feature_byte >> 0) & 0x01) != 0x00)
        file_encrypt = true;
      else
        file_encrypt = false;
      if (((feature_byte >> 1) & 0x01) != 0x00)
        file_compress = true;
      else
        file_compress = false;
    }

    /// <summary>
    /// Derives 16 deterministic bytes from the password, the ASCII salt, SHA1 and 3 iterations; the
    /// same password always gives the same bytes, which lets read rebuild both the key and the
    /// signed password element.
    /// </summary>
    private static byte[] GetPasswordHashBytes(string password) {
      byte[] Salt_bytes = Encoding.ASCII.GetBytes(Salt);
      PasswordDeriveBytes passwordHash = new PasswordDeriveBytes(password, Salt_bytes, HashAlgorithm, PasswordIterations);
      return passwordHash.GetBytes(KeySize / 8);
    }

    /// <summary>
    /// Signs the whole document with an enveloped signature. A Password element holding the Base64
    /// password hash is appended to the root first so the digest covers it, then removed before the
    /// Signature element is appended, so the hash never reaches the file and VerifyXml must append
    /// the identical element at the end of the root to reproduce the digest.
    /// </summary>
    private static void SignXml(XmlDocument xmlDoc, RSA Key, string password) {
      // Check arguments.
      if (xmlDoc == null)
        throw new ArgumentException("xmlDoc");
      if (Key == null)
        throw new ArgumentException("Key");
      // Create a new XML element that contains a password 
      // which is signed along with the document
      XmlNode password_key = xmlDoc.CreateNode(XmlNodeType.Element, "", "Password", "MyPassword");

      password_key.InnerText = Convert.ToBase64String(GetPasswordHashBytes(password));

      // import the nodes into the document
      XmlNode newNode = xmlDoc.ImportNode(password_key, true);

      // append the nodes to the document
      xmlDoc.DocumentElement.AppendChild(newNode);

      // Create a SignedXml object.
      SignedXml signedXml = new SignedXml(xmlDoc);

      // Add the key to the SignedXml document.
      signedXml.SigningKey = Key;

      // The public key goes with the signature, so that the file verifies on other machines.
      KeyInfo keyInfo = new KeyInfo();
      // Embeds the public key in the signature so VerifyXml can check files signed on another
      // machine without that machine's key container.
      keyInfo.AddClause(new RSAKeyValue(Key));
      signedXml.KeyInfo = keyInfo;

      // Create a reference to be signed.
      Reference reference = new Reference();
      // An empty URI references the whole document that contains the signature.
      reference.Uri = "";

      // Add an enveloped transformation to the reference.
      XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
      // Leaves the Signature element out of the digest, so appending it afterward, and later
      // re-adding the Password element after it, still hashes the same content.
      reference.AddTransform(env);

      // Add the reference to the SignedXml object.
      signedXml.AddReference(reference);

      // Compute the signature.
      signedXml.ComputeSignature();

      // Get the XML representation of the signature and save
      // it to an XmlElement object.
      XmlElement xmlDigitalSignature = signedXml.GetXml();

      // remove our password node
      xmlDoc.DocumentElement.RemoveChild(newNode);

      // Append the element to the XML document.
      xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
    }

    /// <summary>
    /// Returns whether the single Signature element matches the document plus the password element:
    /// a wrong password or changed content gives false, while a missing or duplicate signature
    /// throws. The temporary Password element lands after the existing Signature, which the
    /// enveloped transform drops, so the hashed content lines up with what SignXml hashed.
    /// </summary>
    private static bool VerifyXml(XmlDocument Doc, RSA Key, string password) {
      // Check arguments.
      if (Doc == null)
        throw new ArgumentException("Doc");
      if (Key == null)
        throw new ArgumentException("Key");
      // Get signature from document
      XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");
      // Counts Signature elements anywhere in the document by tag name.
      int signature_count = nodeList.Count;

      // Make sure the file is signed.
      if (!(signature_count > 0)) {
       // read catches this exception type and loads the file as unsigned.
       throw new FileNotSignedException("Verification failed: No Signature was found in the document.");
      }

      // Make sure we don't have more than one signature for this file.
      if (!(signature_count < 2)) {
        // Two or more signatures are treated like none, so read still loads the file.
        throw new FileNotSignedException("Verification failed: More that one signature was found for the document.");
      }

      // Create a new XML element that contains a key
      XmlNode key = Doc.CreateNode(XmlNodeType.Element, "", "Password", "MyPassword");

      // Same hash SignXml produced, so only the password used at signing reproduces the digest.
      key.InnerText = Convert.ToBase64String(GetPasswordHashBytes(password));

      // import the nodes into the document
      XmlNode newNode = Doc.ImportNode(key, true);

      // append the nodes to the document
      Doc.DocumentElement.AppendChild(newNode);

      // Create a new SignedXml object for the document
      SignedXml signedXml = new SignedXml(Doc);

      // Load the first <signature> element and verify the signature.
      signedXml.LoadXml((XmlElement)nodeList[0]);
      // A file that carries its signer's public key is checked with it; an older file with this
      // machine's key.
      bool returnValue = signedXml.KeyInfo != null && signedXml.KeyInfo.Count > 0 ? signedXml.CheckSignature() : signedXml.CheckSignature(Key);

      // remove that node.
      Doc.DocumentElement.RemoveChild(newNode);

      // the signature may not be verified, but the password may be fine.
      return returnValue;
    }

    #region .txv file read/write

    /// <summary>
    /// Writes the header to the raw file, stacks the encrypting and compressing streams over it,
    /// then serializes, optionally signs and saves the chart XML through them. Each stream is
    /// recorded in streams in creation order so the finally block can close them outermost first.
    /// </summary>
    public static void write(ChartData chart, string filename, string sign_username, string sign_password, string encrypt_password) {
      List<Stream> streams = new List<Stream>();
      try {
        // Expanded so the chart records an absolute filename.
        filename = Path.GetFullPath(filename);
        #region Open file for writing
        Stream fos;
        // Creates the target file or truncates an existing one.
        fos = new FileStream(filename, FileMode.Create);
        streams.Add(fos);

        fos.WriteByte((byte)'T');
        fos.WriteByte((byte)'X');
        fos.WriteByte((byte)'V');

        // Written before any wrapping stream, so the header stays readable and read can choose its
        // layers from it.
        byte feature_bits = GetFeatureByte(encrypt, compress);
        fos.WriteByte(feature_bits);

        #endregion
        #region Wrap fos with encryption and/or compression filters
        //// wrap output file with encryption stream filter (if needed)
        if (encrypt) {
          // Key from encrypt_password; the IV comes from a fixed string, so one password gives the
          // same key and IV for every file.
          byte[] hashBytes = GetPasswordHashBytes(encrypt_password);

          byte[] IV_bytes = Encoding.ASCII.GetBytes(InitialVector);

          RijndaelManaged symmetricKey = new RijndaelManaged();
          symmetricKey.Mode = CipherMode.CBC;
          ICryptoTransform encryptor = symmetricKey.CreateEncryptor(hashBytes, IV_bytes);

          // From here on, writes to fos are encrypted before reaching the file.
          CryptoStream cryptStream = new CryptoStream(fos, encryptor, CryptoStreamMode.Write);
          fos = cryptStream;
          streams.Add(fos);


          chart.IsFileEncrypted = true;
        } else
          chart.IsFileEncrypted = false;

        //// Wrap outputfile with compression filters
        if (compress) {
          // Wraps the crypto stream, so the XML is compressed first and the compressed bytes are
          // encrypted.
          GZipStream compression = new GZipStream(fos, CompressionMode.Compress);
          fos = compression;
          streams.Add(fos);
          
        }

        #endregion
        #region Get Chart's XML text
        //// Write XML into memory

        MemoryStream m = new MemoryStream(1024 * 64);

        // The XML goes to memory first because it must be loaded into an XmlDocument and signed
        // before anything reaches fos.
        XmlTextWriter w = new XmlTextWriter(m, System.Text.Encoding.UTF8);
        w.Formatting = Formatting.Indented;

        w.WriteStartDocument();
        w.WriteStartElement("Root");

        // Version, user name and save time are set before chart.Write so they are serialized into
        // the XML.
        chart.FileVersion = version;
        chart.Username = sign_username;
        chart.TimeSaved = System.DateTime.Now;
        chart.Write(w, version);

        w.WriteEndElement();
        w.WriteEndDocument();
        w.Flush();

        CspParameters cspParams = new CspParameters();
        cspParams.KeyContainerName = "XML_DSIG_RSA_KEY";
        // Loads the RSA key from the named container, creating and keeping a new key there if none
        // exists; read opens the same container.
        RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(cspParams);



        XmlDocument doc = new XmlDocument();

        // Rewinds so the reader starts at the beginning of the buffered XML.
        m.Position = 0;
        StreamReader line_stream = new StreamReader(m);

        // Keeps whitespace exactly as written, so the signed content and the content read back
        // hash the same.
        doc.PreserveWhitespace = true;
        doc.Load(line_stream);
        w.Close();
        m.Close();
        m.Dispose();

        // Signs only when a sign password is given; an empty string leaves the file unsigned, and
        // read then reports it as not signed.
        if (sign_password != "") {
          // There is a bug with SignedXML.SignXml, so use our own version instead
          SignXml(doc, rsaKey, sign_password);


          chart.IsFileSigned = true;

        }
        else {
          chart.IsFileSigned = false;
        }

        // A freshly written file counts as valid whether or not it was signed.
        chart.IsSignatureValid = true;

        // Saving through fos compresses and encrypts the document, signature included.
        doc.Save(fos);

        chart.Filename = filename;



        #endregion



      } catch (Exception) {
        // Rethrows with the original stack; the finally block still closes the streams.
        throw;
      } finally {
        // Closes outermost to innermost: the gzip stream writes its trailer into the crypto
        // stream, which then writes its final padded block to the file before the file itself
        // closes; the reverse order would leave the file truncated.
        for (int ii = streams.Count - 1; ii >= 0; ii--) {
          // Errors while closing are swallowed so every remaining stream still gets closed.
          try { streams[ii].Close(); } catch { }
        }
      }
    }

    /// <summary>
    /// Uses the default encryption password.
    /// </summary>
    public static void write(ChartData chart, string filename, string sign_username, string sign_password) {
      write(chart, filename, sign_username, sign_password, no_password);
    }

    /// <summary>
    /// Writes an unsigned file with an empty user name and the default encryption password.
    /// </summary>
    public static void write(ChartData chart, string filename) {
      write(chart, filename, "", "", no_password);
        

    }


    /// <summary>
    /// Checks the header, stacks decryption and decompression per the feature byte, loads and
    /// verifies the XML, and lets the chart read its Root element. Returns messages for the user
    /// about the signature, read result and version; on any failure the message is added and the
    /// exception rethrown.
    /// </summary>
    public static List<string> read(ChartData chart, string filename, string sign_username, string sign_password, string encrypt_password) {
      List<string> status_list = new List<string>();

      Stream fis;
      List<Stream> streams = new List<Stream>();
      try {
        filename = Path.GetFullPath(filename);
        #region read and decompress and/or decrypt file
        FileStream fin = new FileStream(filename, FileMode.Open, FileAccess.Read);
        {
          byte ch;
          // ReadByte returns -1 at end of file, which the cast turns into 255, so a file shorter
          // than the header also fails the check.
          ch = (byte)fin.ReadByte();
          if (ch != 'T') throw new Exception("Not a valid TXV file");
          ch = (byte)fin.ReadByte();
          if (ch != 'X') throw new Exception("Not a valid TXV file");
          ch = (byte)fin.ReadByte();
          if (ch != 'V') throw new Exception("Not a valid TXV file");
        }
        bool file_encrypt, file_compress;
        // The file's own feature byte, not the static settings, decides which layers to undo.
        GetFeatures((byte)fin.ReadByte(), out file_encrypt, out file_compress);

        fis = fin;
        streams.Add(fis);

        if (file_encrypt) {
          #region Decryption Streams
          byte[] IV_bytes = Encoding.ASCII.GetBytes(InitialVector);


          // Same derivation as GetPasswordHashBytes; the two must stay identical or decryption
          // gets a different key.
          byte[] Salt_bytes = Encoding.ASCII.GetBytes(Salt);
          PasswordDeriveBytes passwordHash = new PasswordDeriveBytes(encrypt_password, Salt_bytes, HashAlgorithm, PasswordIterations);
          byte[] hashBytes = passwordHash.GetBytes(KeySize / 8);

          RijndaelManaged symmetricKey = new RijndaelManaged();
          symmetricKey.Mode = CipherMode.CBC;
          ICryptoTransform decryptor = symmetricKey.CreateDecryptor(hashBytes, IV_bytes);

          // Decrypts what follows the four header bytes, since fin is already past them.
          CryptoStream cryptStream = new CryptoStream(fis, decryptor, CryptoStreamMode.Read);
          fis = cryptStream;
          streams.Add(fis);

          chart.IsFileEncrypted = true;
          #endregion
        } else
          chart.IsFileEncrypted = false;

        if (file_compress) {
          #region Decompression streams

          // Decompression reads decrypted bytes, the reverse of the write order.
          GZipStream compression = new GZipStream(fis, CompressionMode.Decompress);
          fis = compression;
          streams.Add(fis);
          #endregion
        }

        #endregion
        #region Generate XML
        CspParameters cspParams = new CspParameters();

        cspParams.KeyContainerName = "XML_DSIG_RSA_KEY";
        // Same container name as write; its key checks files whose signature carries no public
        // key.
        RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(cspParams);

        XmlDocument doc = new XmlDocument();

        doc.PreserveWhitespace = true;
        // No resolver, so loading never fetches external DTDs or entities.
        doc.XmlResolver = null;

        // Reads through every layer to the end of the XML.
        doc.Load(fis);

        #region Handle txv digital signature

        Debug.status("Verifying signature...");
        try {
          // True or false reflects the signature check; a missing or duplicate signature throws
          // and goes to the catch below.
          chart.IsSignatureValid = VerifyXml(doc, rsaKey, sign_password);
          chart.IsFileSigned = true;

          if (!chart.IsSignatureValid) {
            chart.IsSignatureValid = false;
            Debug.status("Signature mismatch.  Data integrity not verified!");
            status_list.Add("Signature mismatch.  Data integrity not verified!");
            // The check depends on the sign password passed in, so a different setting shows up as
            // a mismatch.
            status_list.Add("To verify signature, change user information to match this file.");
          }
          else {
            Debug.status("Signature match.  Data integrity verified!");
            chart.IsSignatureValid = true;
          }

        } catch (FileNotSignedException e) {
          // if the file is not signed, don't abort the read

          Debug.status("Signature not verified.  File not signed.");
          Debug.log(e.Message);
          // An unsigned file is marked valid so it isn't reported as a signature mismatch.
          chart.IsFileSigned = false;
          chart.IsSignatureValid = true;
        }


        #endregion

        /// we need a XmlTextReader to read in the xml.  
        /// so we write the xmldocument into another stream

        MemoryStream doc_ms = new MemoryStream(1024 * 64);
        // Re-serialized because chart.Read takes an XmlTextReader; the Signature element is still
        // part of this XML.
        doc.Save(doc_ms);
        doc_ms.Position = 0;

        XmlTextReader r = new XmlTextReader(doc_ms);
        r.XmlResolver = null;
        bool done = false;
        // Stops at the first end element this loop sees; only a Root start element goes to
        // chart.Read, and other nodes such as the declaration are skipped.
        while (!done && r.Read()) {
          switch (r.NodeType) {
            case XmlNodeType.Element:
              if (r.Name == "Root") {
                // A FAILURE result only adds a message; it does not throw.
                switch (chart.Read(r)) {
                  case ChartData.ReadReturnCode.FAILURE:
                    status_list.Add("Failed to read chart!");
                    break;
                  case ChartData.ReadReturnCode.SUCCESS_WITH_WARNING:
                    status_list.Add("File read succeeded, but compatibility errors may have occurred.");
                    break;
                  case ChartData.ReadReturnCode.SUCCESS:
                    break;
                }
              }
              break;
            case XmlNodeType.EndElement:
              done = true;
              break;

            default:
              break;
          }
        }
        r.Close();

        /// version check
        if (chart.FileVersion < 1)
          status_list.Add("This file's version not known.  Data may be corrupt!");
        else if (chart.FileVersion > version) {
          // Reached when the version the chart holds after reading exceeds version, for example 2
          // against 1.
          status_list.Add("This file was written by a newer version of BranoRa.");
          status_list.Add("Read succeeded, but compatibility problems may have occurred.");
          status_list.Add("Please contact vendor to get latest version of BranoRa");
        }



        #endregion





        // The memory copy is released only after chart.Read has finished with it.
        doc_ms.Close();
        doc_ms.Dispose();

        chart.Filename = filename;

      } catch (Exception e) {
        // The message is recorded before rethrowing.
        status_list.Add(e.Message);
        throw;
      } finally {
        // Each close is guarded so one failure doesn't stop the rest.
        for (int ii = 0; ii < streams.Count; ii++) {
          try { streams[ii].Close(); } catch { }
        }
        // Runs in finally, so the chart is marked unmodified even when reading failed.
        chart.Modified = false;
      }

      return status_list;

    }


    /// <summary>
    /// Uses the default encryption password, matching files from the write overloads that take
    /// none.
    /// </summary>
    public static List<string> read(ChartData chart, string filename, string sign_username, string sign_password) {
      return read(chart, filename, sign_username, sign_password, no_password);
    }
    #endregion

    // custom exceptions used in this class
    private class FileNotSignedException : Exception {
      /// <summary>
      /// Signals a missing or duplicated signature, which read treats as an unsigned file rather
      /// than an error.
      /// </summary>
      public FileNotSignedException(string message)
        : base(message) {
      }
    }
  }
}
