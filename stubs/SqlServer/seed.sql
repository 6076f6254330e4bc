-- Stand-in for SQL Server: seed for UpdateConfig. VirtualService.Config holds a SOAP-serialized DictionaryEntry[]
-- (SoapFormatter): row 1 with GlobalChangeIPNotification = true, row 2 with it false, row 3 without it.
CREATE DATABASE Minonex_WVH_Configuration
GO
USE Minonex_WVH_Configuration
GO
CREATE TABLE VirtualService (VirtualServiceID int, Config ntext)
GO
INSERT INTO VirtualService (VirtualServiceID, Config) VALUES (1, N'<SOAP-ENV:Envelope xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:SOAP-ENC="http://schemas.xmlsoap.org/soap/encoding/" xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" xmlns:clr="http://schemas.microsoft.com/clr/" SOAP-ENV:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/">
  <SOAP-ENV:Body>
    <SOAP-ENC:Array id="ref-1" xmlns:a1="http://schemas.microsoft.com/clr/ns/System.Collections" SOAP-ENC:arrayType="a1:DictionaryEntry[3]">
      <item>
        <_key id="ref-2" xsi:type="SOAP-ENC:string">GlobalChangeIPNotification</_key>
        <_value xsi:type="xsd:boolean">true</_value>
      </item>
      <item>
        <_key id="ref-3" xsi:type="SOAP-ENC:string">SiteName</_key>
        <_value id="ref-4" xsi:type="SOAP-ENC:string">example.com</_value>
      </item>
      <item>
        <_key id="ref-5" xsi:type="SOAP-ENC:string">MaxUsers</_key>
        <_value xsi:type="xsd:int">25</_value>
      </item>
    </SOAP-ENC:Array>
  </SOAP-ENV:Body>
</SOAP-ENV:Envelope>')
GO
INSERT INTO VirtualService (VirtualServiceID, Config) VALUES (2, N'<SOAP-ENV:Envelope xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:SOAP-ENC="http://schemas.xmlsoap.org/soap/encoding/" xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" xmlns:clr="http://schemas.microsoft.com/clr/" SOAP-ENV:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/">
  <SOAP-ENV:Body>
    <SOAP-ENC:Array id="ref-1" xmlns:a1="http://schemas.microsoft.com/clr/ns/System.Collections" SOAP-ENC:arrayType="a1:DictionaryEntry[2]">
      <item>
        <_key id="ref-2" xsi:type="SOAP-ENC:string">GlobalChangeIPNotification</_key>
        <_value xsi:type="xsd:boolean">false</_value>
      </item>
      <item>
        <_key id="ref-3" xsi:type="SOAP-ENC:string">SiteName</_key>
        <_value id="ref-4" xsi:type="SOAP-ENC:string">example.org</_value>
      </item>
    </SOAP-ENC:Array>
  </SOAP-ENV:Body>
</SOAP-ENV:Envelope>')
GO
INSERT INTO VirtualService (VirtualServiceID, Config) VALUES (3, N'<SOAP-ENV:Envelope xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:SOAP-ENC="http://schemas.xmlsoap.org/soap/encoding/" xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" xmlns:clr="http://schemas.microsoft.com/clr/" SOAP-ENV:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/">
  <SOAP-ENV:Body>
    <SOAP-ENC:Array id="ref-1" xmlns:a1="http://schemas.microsoft.com/clr/ns/System.Collections" SOAP-ENC:arrayType="a1:DictionaryEntry[2]">
      <item>
        <_key id="ref-2" xsi:type="SOAP-ENC:string">SiteName</_key>
        <_value id="ref-3" xsi:type="SOAP-ENC:string">example.net</_value>
      </item>
      <item>
        <_key id="ref-4" xsi:type="SOAP-ENC:string">MaxUsers</_key>
        <_value xsi:type="xsd:int">5</_value>
      </item>
    </SOAP-ENC:Array>
  </SOAP-ENV:Body>
</SOAP-ENV:Envelope>')
GO
