<?xml version="1.0" encoding="utf-8"?>
<!-- DFRecord -> DerivedDFRecord (the record as it is). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <Data><DerivedDFRecord><xsl:copy-of select="@*|node()"/></DerivedDFRecord></Data>
  </xsl:template>
</xsl:stylesheet>
