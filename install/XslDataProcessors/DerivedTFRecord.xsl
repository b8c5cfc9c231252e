<?xml version="1.0" encoding="utf-8"?>
<!-- TFRecord -> DerivedTFRecord (the record as it is). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <Data><DerivedTFRecord><xsl:copy-of select="@*|node()"/></DerivedTFRecord></Data>
  </xsl:template>
</xsl:stylesheet>
