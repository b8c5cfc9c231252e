<?xml version="1.0" encoding="utf-8"?>
<!-- ACRecord -> DerivedActualsRecord, keyed like the actuals of the observations: ACid-MMddyyyy of its ACobsDt (yyyyMMdd). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <Data><DerivedActualsRecord><ACHdr><xsl:copy-of select="ACHdr/*"/><key><xsl:value-of select="concat(ACHdr/ACid, '-', substring(ACHdr/ACobsDt, 5, 4), substring(ACHdr/ACobsDt, 1, 4))"/></key></ACHdr><xsl:copy-of select="ACData"/></DerivedActualsRecord></Data>
  </xsl:template>
</xsl:stylesheet>
