<?xml version="1.0" encoding="utf-8"?>
<!-- TNRecord -> one DerivedTNRecord for each of its incidents, for the traffic incident ranking. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <Data><xsl:for-each select=".//incident"><DerivedTNRecord><xsl:copy-of select="."/></DerivedTNRecord></xsl:for-each></Data>
  </xsl:template>
</xsl:stylesheet>
