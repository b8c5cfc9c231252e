<?xml version="1.0" encoding="utf-8"?>
<!-- DFRecord -> the DFRecord and a DerivedDFRecord (both the record as it is). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <Data><xsl:copy-of select="."/><DerivedDFRecord><xsl:copy-of select="@*|node()"/></DerivedDFRecord></Data>
  </xsl:template>
</xsl:stylesheet>
