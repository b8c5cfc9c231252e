<?xml version="1.0" encoding="utf-8"?>
<!-- BERecord -> the DerivedBECrawl of one of its events (eventIndex, from 1) for one location
     (bLocCd), as the bulletin job reads it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:param name="eOfficeId"/><xsl:param name="ePhenom"/><xsl:param name="eSgnfcnc"/><xsl:param name="eETN"/>
  <xsl:param name="bLocCd"/><xsl:param name="eventIndex"/>
  <xsl:template match="/*">
    <DerivedBECrawl derivedKey="{$bLocCd}_{$eOfficeId}_{$ePhenom}_{$eSgnfcnc}_{$eETN}" beRecordKey="{$eOfficeId}_{$ePhenom}_{$eSgnfcnc}_{$eETN}">
      <BEHdr>
        <xsl:copy-of select="BEHdr/procTm"/>
        <xsl:copy-of select="BEHdr/bEvent[position() = $eventIndex]"/>
        <xsl:copy-of select="BEHdr/bLocations"/>
      </BEHdr>
      <xsl:copy-of select="BEData"/>
    </DerivedBECrawl>
  </xsl:template>
</xsl:stylesheet>
