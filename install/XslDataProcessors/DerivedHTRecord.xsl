<?xml version="1.0" encoding="utf-8"?>
<!-- HTRecord -> DerivedHTRecord (the record as it is), for the hurricane tracker. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <Data><DerivedHTRecord><xsl:copy-of select="@*|node()"/></DerivedHTRecord></Data>
  </xsl:template>
</xsl:stylesheet>
